/*
 * Draws the freeze, fire and black-hole board effects as sprite renderers built in code under the
 * game's transform. It never changes the game state it reads. Events from PoolGameManager and
 * MatchAbilities, wired in OnEnable, fire one-off bursts and swap which FireField or BlackHoleWarp
 * is watched. LateUpdate then eases each effect's level toward its target, places and tints its
 * sprites, and finally steps the pooled particles that all effects emit. Renderers are made lazily
 * on first need and later only toggled through enabled. The hiddenBall and grownBall indices
 * record ball views whose scale the hole has changed, and RestoreBall puts those views back to
 * normal.
 */
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Fx;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// The visible side of the board powers:
    ///
    ///  Black Hole — a dark glassy disk with a thin accretion ring and a lens
    ///  glint on top of the felt. The ball is pulled toward the centre,
    ///  shrinking and spinning; it stays gone while its landing spot is picked;
    ///  then it grows back in at that spot and the hole closes.
    ///
    ///  Freeze — a cool tint and frost vignette over the whole table, a frost
    ///  ring on each ball, and a slow pulse ring over the felt. It reads as
    ///  "everything in here has stopped".
    ///
    ///  Fire — a burning patch with a glow, low haze, flames and embers.
    ///
    /// Pure presentation. The rules, teleport and the freeze flag all live in
    /// other components; this only watches them. Built in code, one shared
    /// unlit material.
    /// </summary>
    public sealed partial class BoardAbilityFx : MonoBehaviour
    {
        /// <summary>
        /// Fetched from the same GameObject in Awake. Most entry points return early while it is
        /// missing or not yet initialized.
        /// </summary>
        PoolGameManager game;
        MatchAbilities abilities;
        Material material;
        /// <summary>
        /// Reused for every ball in SetBallTint. GetPropertyBlock refills it from each renderer
        /// before the colour is written.
        /// </summary>
        MaterialPropertyBlock block;

        /// <summary>
        /// Expired particles push their disabled renderer onto the pool, and Emit pops from it
        /// first. The number of GameObjects made for particles therefore only grows to the peak
        /// number alive at one time.
        /// </summary>
        readonly List<Particle> particles = new List<Particle>();
        readonly Stack<SpriteRenderer> pool = new Stack<SpriteRenderer>();

        // -------- sorting ----------------------------------------------------

        // Ability visuals lie on the felt; particles flagged as top draw in
        // the upper band instead.
        const int FeltOrder = -5;

        /// <summary>Upward particle band.</summary>
        const int TopOrder = 11;

        /// <summary>
        /// Count of particles still alive this frame, whichever effect emitted them.
        /// </summary>
        public int ActiveParticles => particles.Count;

        /// <summary>
        /// Almost every size below is a multiple of R. With the 0.028 fallback, the hole's outer
        /// ring at 7.5 R is 0.21 world units across.
        /// </summary>
        float R => game ? game.Settings.ballRadius : 0.028f;

        // -------- Freeze -----------------------------------------------------

        SpriteRenderer freezeTint;

        /// <summary>Frost gathering toward the cushions, where the eye lands.</summary>
        SpriteRenderer freezeFrost;

        /// <summary>
        /// Created together with freezeTint, so UpdateFreeze checks only freezeTint before touching
        /// all three.
        /// </summary>
        SpriteRenderer freezeRing;
        /// <summary>
        /// Grows to the largest ball count seen and never shrinks. Halos past the current count are
        /// disabled rather than destroyed.
        /// </summary>
        readonly List<SpriteRenderer> ballHalos = new List<SpriteRenderer>();
        /// <summary>
        /// Buffer passed by ref to GetBalls, which returns the count n. Only the first n entries
        /// are read.
        /// </summary>
        BallState[] balls = System.Array.Empty<BallState>();
        /// <summary>
        /// freezeLevel runs from 0 to 1 and scales every freeze alpha. freezeSpawn keeps the
        /// fractional sparkle count carried between frames.
        /// </summary>
        float freezeLevel;
        float freezeSpawn;
        /// <summary>
        /// Last value delivered by FrozenChanged. It is the target that freezeLevel eases toward.
        /// </summary>
        bool frozen;

        /// <summary>
        /// The 0.01 threshold treats the last faint frames of a thaw as already hidden.
        /// </summary>
        public bool FreezeShown => freezeLevel > 0.01f;

        // -------- Fire -------------------------------------------------------

        FireField fire;
        /// <summary>
        /// Made once on the first fire and reused for every later fire.
        /// </summary>
        SpriteRenderer firePatch;
        SpriteRenderer fireGlow;
        readonly List<SpriteRenderer> fireHaze = new List<SpriteRenderer>();
        /// <summary>
        /// Time of the last OnFire. It drives the ignition growth in UpdateFire.
        /// </summary>
        float fireBorn;
        /// <summary>
        /// Fire visibility from 0 to 1. Set straight to 1 when a fire starts and faded toward zero
        /// once it is no longer live.
        /// </summary>
        float fireLevel;
        /// <summary>
        /// Fractional spawn accumulators, like freezeSpawn, so emit rates hold at any frame rate.
        /// </summary>
        float flameSpawn;
        float emberSpawn;

        public bool FireShown => fire != null && fireLevel > 0.01f;

        public int FireFlares { get; private set; }

        // -------- Black hole -------------------------------------------------

        BlackHoleWarp warp;
        SpriteRenderer holeDisk;
        SpriteRenderer holeRing;
        SpriteRenderer holeRing2;
        SpriteRenderer holeLens;
        SpriteRenderer vortex;
        SpriteRenderer previewRing;
        SpriteRenderer previewDisk;
        SpriteRenderer ballMark;
        readonly List<(SpriteRenderer sr, float ang, float dist, float speed)> motes
            = new List<(SpriteRenderer, float, float, float)>();
        /// <summary>
        /// -1 means no ball. hiddenBall is the view shrunk into the hole, and grownBall is the view
        /// being scaled back up from growStart.
        /// </summary>
        int hiddenBall = -1;
        int grownBall = -1;
        float growStart;

        /// <summary>
        /// True while a swallowed ball is hidden inside the hole.
        /// </summary>
        public bool CueBallHidden { get; private set; }

        /// <summary>
        /// These read the enabled state of lazily made renderers, so they report false until
        /// EnsureHole has run.
        /// </summary>
        public bool HoleShown => holeDisk && holeDisk.enabled;
        public bool PreviewShown => previewDisk && previewDisk.enabled;
        public bool ExitPreviewShown => ballMark && ballMark.enabled;

        /// <summary>
        /// Layers on the felt are separated by tiny offsets from FeltZ, so sprites sharing a
        /// sorting order stay in a fixed depth order.
        /// </summary>
        float FeltZ => -0.0015f;

        /// <summary>
        /// A ball pulled into the hole is placed at z = -R. TopZ lies a further R + 0.012 along
        /// negative z, beyond that ball.
        /// </summary>
        float TopZ => -(2f * R + 0.012f);

        // -------------------------------------------------------------------

        void Awake()
        {
            // Both components are optional. Later code checks them for null instead of assuming
            // they exist.
            game = GetComponent<PoolGameManager>();
            abilities = GetComponent<MatchAbilities>();
            // The one material every renderer here shares. DontSave keeps it out of saved scenes,
            // and OnDestroy destroys it.
            material = new Material(Shader.Find("Sprites/Default"))
            {
                hideFlags = HideFlags.DontSave,
                name = "BoardAbilityFx"
            };
            block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Freeze works without MatchAbilities. The ability events are only wired when that
        /// component exists.
        /// </summary>
        void OnEnable()
        {
            if (game) game.FrozenChanged += OnFrozen;
            if (!abilities) return;
            abilities.FireStarted += OnFire;
            abilities.FireEnded += OnFireEnded;
            abilities.BlackHoleOpened += OnHoleOpened;
            abilities.BallSwallowed += OnSwallowed;
            abilities.BallWarped += OnWarped;
            abilities.BlackHoleClosed += OnHoleClosed;
        }

        /// <summary>
        /// Mirrors OnEnable. It also drops the fire's Scorched handler, rescales any hole-affected
        /// ball and clears the freeze tint, so no ball is left shrunken or blue while this
        /// component is off.
        /// </summary>
        void OnDisable()
        {
            if (game) game.FrozenChanged -= OnFrozen;
            if (abilities)
            {
                abilities.FireStarted -= OnFire;
                abilities.FireEnded -= OnFireEnded;
                abilities.BlackHoleOpened -= OnHoleOpened;
                abilities.BallSwallowed -= OnSwallowed;
                abilities.BallWarped -= OnWarped;
                abilities.BlackHoleClosed -= OnHoleClosed;
            }

            if (fire != null) fire.Scorched -= OnScorched;
            RestoreBall();
            SetBallTint(0f);
        }

        void OnDestroy()
        {
            if (material) Destroy(material);
        }

        /// <summary>
        /// Parents to game.transform, so every position here is in that transform's local space. It
        /// needs game to be non-null, and each call creates a new GameObject.
        /// </summary>
        SpriteRenderer Make(string name, string sprite, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(game.transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = FxSprites.Get(sprite);
            sr.sharedMaterial = material;
            sr.sortingOrder = order;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sr.receiveShadows = false;
            return sr;
        }

        /// <summary>
        /// Size is the world width of the result, which is how the spec numbers
        /// are written: the hole is "7 x the ball radius across", not "scale 7".
        /// </summary>
        static void Place(SpriteRenderer sr, Vector2 at, float z, float worldSize, float rotation = 0f)
        {
            // worldSize is divided by the sprite's own width. A sprite 2 units wide asked to be
            // 0.21 across gets scale 0.105. A missing sprite counts as width 1, and the 0.0001
            // floor avoids dividing by zero.
            var t = sr.transform;
            t.localPosition = new Vector3(at.x, at.y, z);
            t.localRotation = Quaternion.Euler(0f, 0f, rotation);
            float w = sr.sprite ? Mathf.Max(0.0001f, sr.sprite.bounds.size.x) : 1f;
            t.localScale = Vector3.one * (worldSize / w);
        }

        static void Stretch(SpriteRenderer sr, Vector2 center, float z, Vector2 size)
        {
            // Scales x and y separately so a sprite can cover a non-square area, such as the full
            // table.
            var t = sr.transform;
            t.localPosition = new Vector3(center.x, center.y, z);
            t.localRotation = Quaternion.identity;
            Vector2 s = sr.sprite ? (Vector2)sr.sprite.bounds.size : Vector2.one;
            t.localScale = new Vector3(size.x / Mathf.Max(0.0001f, s.x),
                                       size.y / Mathf.Max(0.0001f, s.y), 1f);
        }

        // -------- particles --------------------------------------------------

        class Particle
        {
            /// <summary>
            /// One live particle. Size and colour are lerped by normalised age from born over life,
            /// and rot advances by spin degrees per second.
            /// </summary>
            public SpriteRenderer sr;
            public float born, life;
            public float size0, size1;
            public float spin, rot;
            public float z;
            public Vector2 pos, vel;
            public Color c0, c1;
            public bool follow;
        }

        void Emit(string sprite, Vector2 at, Vector2 vel, float life,
                  float size0, float size1, Color c0, Color c1, bool top, float spin = 0f)
        {
            // Nothing is emitted while this component or the game object is inactive, so no
            // renderers are created under an inactive hierarchy.
            if (!isActiveAndEnabled || !game || !game.gameObject.activeInHierarchy) return;
            SpriteRenderer sr = pool.Count > 0 ? pool.Pop() : null;
            // A pooled renderer that was destroyed tests as null here, and a fresh one is made in
            // its place.
            if (!sr) sr = Make("Fx", sprite, FeltOrder);
            // A pooled renderer still carries its previous sprite and order, so both are set
            // again.
            sr.sprite = FxSprites.Get(sprite);
            sr.sortingOrder = top ? TopOrder : FeltOrder;
            sr.enabled = true;
            // Life is clamped to at least 0.05 s. Felt particles sit 0.0005 below FeltZ, and top
            // particles sit at TopZ.
            particles.Add(new Particle
            {
                sr = sr, born = Time.time, life = Mathf.Max(0.05f, life),
                pos = at, vel = vel, size0 = size0, size1 = size1,
                c0 = c0, c1 = c1, spin = spin, rot = Random.Range(0f, 360f),
                z = top ? TopZ : FeltZ - 0.0005f
            });
        }

        void UpdateParticles()
        {
            float now = Time.time;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                // k is normalised age. It reaches 1 at the end of life, when the renderer is
                // disabled and pooled.
                float k = (now - p.born) / p.life;
                if (!p.sr || k >= 1f)
                {
                    // A renderer that was destroyed is dropped rather than pooled.
                    if (p.sr) { p.sr.enabled = false; pool.Push(p.sr); }
                    particles.RemoveAt(i);
                    continue;
                }
                p.pos += p.vel * Time.deltaTime;
                p.rot += p.spin * Time.deltaTime;
                Place(p.sr, p.pos, p.z, Mathf.Lerp(p.size0, p.size1, k), p.rot);
                Color c = Color.Lerp(p.c0, p.c1, k);
                // Fades in over the first sixth so nothing pops on like a
                // renderer switching on, and out over its whole life.
                c.a *= Mathf.Min(1f, k * 6f) * (1f - k);
                // Alpha envelope traced: k = 0.1 gives 0.6 × 0.9 = 0.54, and k = 0.5 gives 1 × 0.5
                // = 0.5.
                p.sr.color = c;
            }
        }

        void LateUpdate()
        {
            // Runs after every Update of the frame, so ball positions read here match the frame
            // being drawn.
            if (!game || !game.IsInitialized) return;
            UpdateFreeze();
            UpdateFire();
            UpdateHole();
            // Runs last, so particles emitted by the three updates above are placed and coloured
            // in the same frame.
            UpdateParticles();
        }

        // -------- freeze -----------------------------------------------------

        /// <summary>Shatter burst and a settling shimmer on toggle.</summary>
        void OnFrozen(bool on)
        {
            // The game's state must be current before anything is drawn or cached. frozen is set
            // here and then read by UpdateFreeze each frame.
            if (!game || !game.IsInitialized) return;
            frozen = on;
            PoolTableConfig t = game.Settings.table;
            var at = new Vector2(t.length * 0.5f, t.width * 0.5f);
            // r is the table diagonal, so the bursts span the whole table. A 2 × 1 table gives r ≈
            // 2.24.
            float r = Mathf.Sqrt(t.length * t.length + t.width * t.width);

            if (on)
            {
                // Freezing gives a wide flash plus two pulse rings spinning opposite ways, all
                // growing outward from the centre.
                Emit("p_glow", at, Vector2.zero, 0.45f, r * 0.9f, r * 1.3f,
                     new Color(0.8f, 0.92f, 1f, 0.55f), new Color(0.6f, 0.7f, 1f, 0f), true);
                Emit("time_pulse", at, Vector2.zero, 1.3f, 0.10f, r * 1.15f,
                     new Color(0.85f, 0.95f, 1f, 1f), new Color(0.6f, 0.75f, 1f, 0.2f),
                     false, 25f);
                Emit("time_pulse", at, Vector2.zero, 1.6f, 0.05f, r * 1.05f,
                     new Color(0.75f, 0.6f, 1f, 0.8f), new Color(0.5f, 0.4f, 1f, 0f),
                     false, -18f);
            }
            else
            {
                // Thawing reverses the pulse: the ring collapses from r to 0.05 while a soft glow
                // spreads out.
                Emit("time_pulse", at, Vector2.zero, 0.55f, r * 1.0f, 0.05f,
                     new Color(1f, 1f, 1f, 0.9f), new Color(0.9f, 0.95f, 1f, 0.4f),
                     false, -60f);
                Emit("p_glow", at, Vector2.zero, 0.35f, r * 0.4f, r * 0.9f,
                     new Color(1f, 1f, 1f, 0.35f), new Color(1f, 1f, 1f, 0f), true);
            }
        }

        void UpdateFreeze()
        {
            float target = frozen ? 1f : 0f;
            // At 3 per second the freeze takes about 0.33 s to reach full. At 2.2 per second the
            // thaw takes about 0.45 s.
            freezeLevel = Mathf.MoveTowards(freezeLevel, target,
                Time.deltaTime * (frozen ? 3f : 2.2f));

            PoolTableConfig t = game.Settings.table;
            var mid = new Vector2(t.length * 0.5f, t.width * 0.5f);

            // At zero everything is hidden and the ball tint is reset.
            if (freezeLevel <= 0f)
            {
                // Valid because the three overlays are always created together below.
                if (freezeTint) freezeTint.enabled = freezeFrost.enabled = freezeRing.enabled = false;
                foreach (var h in ballHalos) if (h) h.enabled = false;
                SetBallTint(0f);
                return;
            }

            if (!freezeTint)
            {
                // Made with p_glow and then given a square sprite, so Stretch covers the
                // rectangular felt evenly.
                freezeTint = Make("FreezeTint", "p_glow", FeltOrder);
                freezeTint.sprite = PlaceholderSprites.Square;
                freezeFrost = Make("FreezeFrost", "frost_vignette", FeltOrder);
                freezeRing = Make("FreezeRing", "time_pulse", FeltOrder);
            }
            freezeTint.enabled = freezeFrost.enabled = freezeRing.enabled = true;

            // The whole felt, just above the cloth.
            Stretch(freezeTint, mid, FeltZ + 0.0008f, new Vector2(t.length, t.width));
            freezeTint.color = new Color(0.42f, 0.55f, 1f, 0.20f * freezeLevel);

            Stretch(freezeFrost, mid, FeltZ + 0.0006f, new Vector2(t.length, t.width));
            freezeFrost.color = new Color(0.85f, 0.95f, 1f, 0.45f * freezeLevel);

            // The ring turns 6° per second. Its alpha breathes between 0.8 and 1.0 of 0.22 ×
            // freezeLevel.
            Place(freezeRing, mid, FeltZ + 0.0004f, t.width * 0.62f, Time.time * 6f);
            freezeRing.color = new Color(0.75f, 0.85f, 1f, 0.22f * freezeLevel
                * (0.8f + 0.2f * Mathf.Sin(Time.time * 2.4f)));

            // Halos and the ball tint. Read-only: nothing here touches the
            // physics.
            int n = game.PhysicsWorld.GetBalls(ref balls);
            // Halos are added as soon as more balls exist than halos.
            while (ballHalos.Count < n)
                ballHalos.Add(Make("FrostHalo", "p_ring", FeltOrder));
            for (int i = 0; i < ballHalos.Count; i++)
            {
                SpriteRenderer h = ballHalos[i];
                // A halo shows only for an index below n whose ball is active.
                bool on = i < n && balls[i].IsActive;
                h.enabled = on;
                if (!on) continue;
                // The i × 23° offset keeps the halos from spinning in step. Each halo is 3 R
                // across, centred on its ball.
                Place(h, balls[i].Position, FeltZ, R * 3f, Time.time * 40f + i * 23f);
                h.color = new Color(0.7f, 0.88f, 1f, 0.75f * freezeLevel);
            }
            SetBallTint(freezeLevel);

            // A slow drift of sparkle so the cloth never looks glued in place.
            if (frozen)
            {
                // 26 sparkles per second. At 60 fps that is about 0.43 per frame, so one appears
                // every two or three frames.
                freezeSpawn += Time.deltaTime * 26f;
                while (freezeSpawn >= 1f)
                {
                    freezeSpawn -= 1f;
                    // The 0.05 margin keeps sparkles off the cushions.
                    var at = new Vector2(Random.Range(0.05f, t.length - 0.05f),
                                         Random.Range(0.05f, t.width - 0.05f));
                    Emit("p_sparkle", at, Random.insideUnitCircle * 0.01f,
                         Random.Range(1.4f, 2.6f), R * 0.5f, R * 0.8f,
                         new Color(0.8f, 0.92f, 1f, 0.9f), new Color(0.7f, 0.6f, 1f, 0.6f),
                         true, Random.Range(-20f, 20f));
                }
            }
        }

        /// <summary>Cool up every ball while frozen, restore on thaw.</summary>
        void SetBallTint(float k)
        {
            if (!game || !game.IsInitialized) return;
            // k = 0 gives plain white and k = 1 gives the full cool tint. Values outside that
            // range are clamped.
            Color c = Color.Lerp(Color.white, new Color(0.7f, 0.82f, 1f), Mathf.Clamp01(k));
            for (int i = 0; i < game.PhysicsWorld.BallCount; i++)
            {
                BallView v = game.BallViewOf(i);
                if (!v || !v.Renderer) continue;
                // Reading the block first keeps any other properties already set on the ball's
                // renderer.
                v.Renderer.GetPropertyBlock(block);
                block.SetColor("_Color", c);
                v.Renderer.SetPropertyBlock(block);
            }
        }

        // -------- fire -------------------------------------------------------

        void OnFire(FireField f)
        {
            // Detaching the previous fire first means at most one FireField is ever subscribed.
            if (fire != null) fire.Scorched -= OnScorched;
            fire = f;
            fire.Scorched += OnScorched;
            fireBorn = Time.time;
            // No fade-in: the ignition curve in UpdateFire does the growing instead.
            fireLevel = 1f;
            if (!firePatch)
            {
                fireGlow = Make("FireGlow", "p_glow", FeltOrder);
                firePatch = Make("FirePatch", "fire_patch", FeltOrder);
                for (int i = 0; i < 3; i++) fireHaze.Add(Make("FireHaze", "p_smoke", FeltOrder));
            }

            // Ignition burst: a spreading glow and 26 sparks flung outward from 0.2 of the radius.
            Emit("p_glow", f.Center, Vector2.zero, 0.5f, f.Radius * 1.2f, f.Radius * 3.2f,
                 new Color(1f, 0.90f, 0.55f, 0.9f), new Color(1f, 0.35f, 0.05f, 0f), true);
            for (int i = 0; i < 26; i++)
            {
                Vector2 d = Random.insideUnitCircle.normalized;
                Emit("p_spark", f.Center + d * f.Radius * 0.2f, d * Random.Range(0.4f, 1.1f),
                     Random.Range(0.35f, 0.7f), R * 0.9f, R * 0.3f,
                     new Color(1f, 0.9f, 0.5f, 1f), new Color(1f, 0.3f, 0.05f, 0f),
                     true);
            }
        }

        void OnFireEnded(FireField f)
        {
            // An end event for a fire no longer being watched is ignored.
            if (f != fire) return;
            // The fire reference is kept, so UpdateFire can fade the patch out and then clear it.
            fire.Scorched -= OnScorched;
            // Smoke left behind where the fire was.
            Emit("p_smoke", f.Center, Vector2.zero, 1.0f, f.Radius * 1.4f, f.Radius * 2.2f,
                 new Color(0.35f, 0.30f, 0.30f, 0.45f), new Color(0.2f, 0.2f, 0.2f, 0f),
                 false, 20f);
        }

        void UpdateFire()
        {
            // Live only while the watched fire is alive and is still MatchAbilities' current fire.
            bool live = fire != null && fire.Alive && abilities && abilities.CurrentFire == fire;
            // The fire fades in at 4 per second and out at 1.6 per second, so it takes about 0.6 s
            // to die away.
            fireLevel = Mathf.MoveTowards(fireLevel, live ? 1f : 0f,
                Time.deltaTime * (live ? 4f : 1.6f));

            if (fire == null || fireLevel <= 0f)
            {
                if (firePatch)
                {
                    firePatch.enabled = fireGlow.enabled = false;
                    foreach (var h in fireHaze) h.enabled = false;
                }
                // Once fully faded the reference is dropped, and a new fire must arrive through
                // OnFire.
                if (fire != null && fireLevel <= 0f) fire = null;
                return;
            }

            float k = Time.time - fireBorn;
            // Ease-out ignition: it catches, it does not appear.
            float grow = 1f - Mathf.Pow(1f - Mathf.Clamp01(k / 0.55f), 3f);
            float r = fire.Radius;
            firePatch.enabled = fireGlow.enabled = true;
            // Two unrelated sines give a flicker that never visibly loops.
            float flicker = 0.9f + 0.1f * Mathf.Sin(Time.time * 17f) * Mathf.Sin(Time.time * 7.3f);

            // The patch starts at a quarter of its 2.15 r width and spins slowly at 8° per second.
            Place(firePatch, fire.Center, FeltZ, r * 2.15f * Mathf.Lerp(0.25f, 1f, grow), Time.time * 8f);
            firePatch.color = new Color(1f, 1f, 1f, 0.85f * fireLevel * flicker);

            Place(fireGlow, fire.Center, FeltZ + 0.0002f, r * 3.4f * grow, 0f);
            fireGlow.color = new Color(1f, 0.45f, 0.1f, 0.45f * fireLevel * flicker);

            // Low haze on staggered offsets so it never swims as one mass.
            for (int i = 0; i < fireHaze.Count; i++)
            {
                SpriteRenderer s = fireHaze[i];
                s.enabled = true;
                // Each haze orbits 0.25 r off centre with its phase shifted by i × 2.1 radians.
                // Each also turns at its own rate.
                Vector2 off = new Vector2(Mathf.Cos(Time.time * 0.7f + i * 2.1f),
                                          Mathf.Sin(Time.time * 0.9f + i * 2.1f)) * r * 0.25f;
                Place(s, fire.Center + off, FeltZ - 0.0003f, r * 1.6f * grow,
                      Time.time * (15f + i * 9f));
                s.color = new Color(1f, 0.75f, 0.55f, 0.14f * fireLevel);
            }

            // A dying fire still fades its patch, but it emits no new flames or embers.
            if (!live) return;

            // Flames spawn inside the patch, drift outward and grow.
            flameSpawn += Time.deltaTime * 55f;
            while (flameSpawn >= 1f)
            {
                flameSpawn -= 1f;
                // Flames spawn within the grown patch. Their velocity is a quarter of their offset
                // from the centre, so those near the edge move out fastest.
                Vector2 at = fire.Center + Random.insideUnitCircle * r * 0.95f * grow;
                Vector2 out_ = at - fire.Center;
                Emit("p_flame", at, out_ * 0.25f + Random.insideUnitCircle * 0.03f,
                     Random.Range(0.35f, 0.75f), R * Random.Range(1.6f, 2.6f), R * Random.Range(2.6f, 3.8f),
                     new Color(1f, 0.95f, 0.75f, 0.95f), new Color(1f, 0.35f, 0.05f, 0.4f),
                     false, Random.Range(-60f, 60f));
            }

            // Occasional embers drifting outward.
            emberSpawn += Time.deltaTime * 18f;
            while (emberSpawn >= 1f)
            {
                emberSpawn -= 1f;
                Vector2 d = Random.insideUnitCircle.normalized;
                // Embers start between 0.3 r and r out and drift radially, placed in the top band.
                Vector2 at = fire.Center + d * r * Random.Range(0.3f, 1f);
                Emit("p_glow", at, d * Random.Range(0.05f, 0.18f),
                     Random.Range(0.6f, 1.1f), R * 0.35f, R * 0.15f,
                     new Color(1f, 0.85f, 0.45f, 1f), new Color(1f, 0.3f, 0.05f, 0f), true);
            }
        }

        // -------- black hole -------------------------------------------------

        void EnsureHole()
        {
            // Builds every hole renderer once. It does nothing on an inactive hierarchy, which is
            // why callers check a renderer for null after calling it.
            if (holeDisk || !game.gameObject.activeInHierarchy) return;

            holeLens = Make("HoleLens", "bh_lens", FeltOrder);
            holeRing = Make("HoleAccretion", "bh_accretion", FeltOrder);
            holeRing2 = Make("HoleAccretionInner", "bh_accretion", FeltOrder);
            holeDisk = Make("HoleDisk", "bh_disk", FeltOrder);
            vortex = Make("Vortex", "swirl", FeltOrder);
            previewRing = Make("HolePreviewRing", "bh_accretion", FeltOrder);
            previewDisk = Make("HolePreviewDisk", "bh_disk", FeltOrder);
            ballMark = Make("BallMark", "p_ring", FeltOrder);

            // Each mote's start angle, distance in R and speed in degrees per second is drawn once
            // here. The per-frame motion in UpdateHole is then fixed by the hole's age.
            for (int i = 0; i < 14; i++)
                motes.Add((Make("Mote", "p_sparkle", TopOrder),
                           Random.Range(0f, 360f), Random.Range(1.6f, 3.6f), Random.Range(140f, 320f)));

            // Everything starts hidden. UpdateHole and the preview methods turn parts on as
            // needed.
            foreach (var b in new[] { holeLens, holeRing, holeRing2, holeDisk, vortex, previewRing, previewDisk, ballMark })
                b.enabled = false;
            foreach (var m in motes) m.sr.enabled = false;
        }

        /// <summary>
        /// The mouse-over marker that appears before a placement.
        /// </summary>
        public void ShowPreview(bool show, Vector2 spot, bool valid)
        {
            // The preview parts are created on demand, so this can be called before any hole has
            // opened.
            if (!game || !game.IsInitialized) return;
            EnsureHole();
            if (!previewRing) return;
            previewRing.enabled = previewDisk.enabled = show;
            if (!show) return;

            // The ring pulses ±6% and spins backward at 240° per second. Both turn red when the
            // spot is invalid.
            float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 5f);
            Color tint = valid ? Color.white : new Color(1f, 0.35f, 0.35f);
            Place(previewRing, spot, FeltZ, R * 7f * pulse, -Time.time * 240f);
            previewRing.color = new Color(tint.r, tint.g, tint.b, 0.55f);
            Place(previewDisk, spot, FeltZ - 0.0002f, R * 3.2f);
            previewDisk.color = new Color(tint.r, tint.g, tint.b, 0.6f);
        }

        /// <summary>
        /// Target marker for a ball returning from a hole.
        /// </summary>
        public void ShowExitPreview(bool show, Vector2 spot, bool valid)
        {
            // Shares EnsureHole with the hole, so the marker exists even before a hole has opened.
            if (!game || !game.IsInitialized) return;
            EnsureHole();
            if (!ballMark) return;
            ballMark.enabled = show;
            if (!show) return;
            // Pulses ±8% around 2.8 R. It is green for a valid spot and red otherwise.
            float pulse = 1f + 0.08f * Mathf.Sin(Time.time * 6f);
            Place(ballMark, spot, FeltZ, R * 2.8f * pulse, Time.time * 90f);
            ballMark.color = valid
                ? new Color(0.55f, 1f, 0.7f, 0.95f)
                : new Color(1f, 0.35f, 0.35f, 0.9f);
        }

        void OnHoleOpened(BlackHoleWarp w)
        {
            // Stops here if the renderers could not be built.
            EnsureHole();
            if (!holeDisk) return;
            // Rescales any ball left from a previous warp before the new one is watched.
            RestoreBall();
            warp = w;
            // The placement markers are hidden once the hole is real.
            ShowPreview(false, Vector2.zero, false);
            ShowExitPreview(false, Vector2.zero, false);

            // Opening flash, spent on the lens rather than anything permanent.
            Emit("bh_lens", w.Hole, Vector2.zero, 0.6f, R * 2f, R * 12f,
                 new Color(0.75f, 0.90f, 1f, 0.9f), new Color(0.6f, 0.5f, 1f, 0f), false);
            Emit("p_glow", w.Hole, Vector2.zero, 0.3f, R * 2f, R * 7f,
                 new Color(0.8f, 0.7f, 1f, 0.7f), new Color(0.4f, 0.2f, 1f, 0f), true);
        }

        void OnSwallowed(BlackHoleWarp w)
        {
            // Records which view the hole shrank. RestoreBall later brings it back to full scale.
            hiddenBall = w.Ball;
            CueBallHidden = true;
            Emit("p_glow", w.Hole, Vector2.zero, 0.35f, R * 3f, R * 0.5f,
                 new Color(0.9f, 0.85f, 1f, 0.9f), new Color(0.5f, 0.3f, 1f, 0f), true);
        }

        void OnWarped(BlackHoleWarp w)
        {
            ShowExitPreview(false, Vector2.zero, false);
            // The ball is no longer hidden. From here it is the one being grown back in.
            hiddenBall = -1;
            CueBallHidden = false;
            grownBall = w.Ball;
            growStart = Time.time;
            // The ball arrives at `To` in one step; UpdateGrow scales it back
            // up from nothing while the burst below covers the arrival.
            Emit("bh_lens", w.To, Vector2.zero, 0.45f, R * 1f, R * 6f,
                 new Color(0.75f, 0.9f, 1f, 0.8f), new Color(0.6f, 0.5f, 1f, 0f), false);
            Emit("p_glow", w.To, Vector2.zero, 0.35f, R * 2f, R * 5f,
                 new Color(0.85f, 0.8f, 1f, 0.8f), new Color(0.5f, 0.3f, 1f, 0f), true);
        }

        void OnHoleClosed(BlackHoleWarp w)
        {
            // Closing bursts shrink inward toward the hole's centre.
            Emit("p_glow", w.Hole, Vector2.zero, 0.3f, R * 5f, R * 0.5f,
                 new Color(1f, 1f, 1f, 0.9f), new Color(0.6f, 0.4f, 1f, 0f), true);
            Emit("bh_lens", w.Hole, Vector2.zero, 0.35f, R * 9f, R * 1f,
                 new Color(0.7f, 0.8f, 1f, 0.7f), new Color(0.6f, 0.5f, 1f, 0f), false);
            // Clearing warp first makes UpdateHole take its hidden branch from the next frame on.
            warp = null;
            ShowPreview(false, Vector2.zero, false);
            ShowExitPreview(false, Vector2.zero, false);
            HideHole();
            // Resets both indices to full scale, which also cuts short a grow started by OnWarped.
            RestoreBall();
        }

        void HideHole()
        {
            // Only the parts UpdateHole draws are hidden here. The preview markers have their own
            // methods.
            if (!holeDisk) return;
            holeDisk.enabled = holeRing.enabled = holeRing2.enabled =
                holeLens.enabled = vortex.enabled = false;
            foreach (var m in motes) m.sr.enabled = false;
        }

        /// <summary>
        /// The hole itself. Everything is a function of how long the hole has
        /// existed, so nothing draws a per-frame random.
        /// </summary>
        void UpdateHole()
        {
            // The hole is dropped when it closes or MatchAbilities replaces it, and any ball it
            // shrank is restored.
            if (warp == null || abilities == null || abilities.Warp != warp)
            {
                if (warp != null) { warp = null; RestoreBall(); }
                HideHole();
                // Still called so a grow started by OnWarped keeps running with no hole drawn.
                UpdateGrow();
                return;
            }

            float age = warp.Age;
            float phase = warp.PhaseTime;

            // Open, hold, swallow, eject, close.
            float open = Ease(Mathf.Clamp01(age / 0.30f));
            // Ejection begins 0.25 s into its phase and spans the rest of ejectSeconds. With
            // ejectSeconds = 1.25 and phase = 0.75, eject = 0.5 and size = 0.75 × open.
            float eject = warp.Phase == BlackHolePhase.EjectingBall
                ? Mathf.Clamp01((phase - 0.25f) / Mathf.Max(0.1f, abilities.ejectSeconds - 0.25f))
                : 0f;
            float size = open * (1f - eject * eject);

            Vector2 at = warp.Hole;
            holeDisk.enabled = holeRing.enabled = holeRing2.enabled = holeLens.enabled = true;

            Place(holeRing, at, FeltZ, R * 7.5f * size, -age * 420f);
            holeRing.color = new Color(1f, 1f, 1f, 0.95f);
            Place(holeRing2, at, FeltZ - 0.0001f, R * 5.2f * size, age * 300f + 40f);
            holeRing2.color = new Color(0.8f, 0.7f, 1f, 0.6f);
            Place(holeDisk, at, FeltZ - 0.0002f, R * 3.0f * size);
            holeDisk.color = Color.white;

            Place(holeLens, at, FeltZ + 0.0002f,
                  R * 9f * size * (1f + 0.04f * Mathf.Sin(age * 9f)), age * 30f);
            holeLens.color = new Color(1f, 1f, 1f, 0.5f);

            for (int i = 0; i < motes.Count; i++)
            {
                var (sr, ang, dist, speed) = motes[i];
                // Motes hide while the hole is nearly closed.
                sr.enabled = size > 0.05f;
                float a = (ang + age * speed) * Mathf.Deg2Rad;
                // Each mote orbits at its own speed and creeps inward by up to 25% before snapping
                // back out. The i × 0.13 offset keeps the motes out of step.
                float d = R * dist * size * (1f - 0.25f * Mathf.Repeat(age * 0.8f + i * 0.13f, 1f));
                Place(sr, at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d, TopZ, R * 0.55f, age * 200f);
                sr.color = new Color(0.8f, 0.85f, 1f, 0.85f);
            }

            // The ball, as it is drawn in: spiralling toward the centre and
            // shrinking away.
            BallView ball = game.BallViewOf(warp.Ball);
            vortex.enabled = warp.Phase == BlackHolePhase.PullingBallIn;
            if (warp.Phase == BlackHolePhase.PullingBallIn)
            {
                // The pull progress is squared so the spiral speeds up. At pull = 0.5, e = 0.25:
                // the ball is turned 75° about the hole, sits at 75% of its starting distance, and
                // is scaled to 1 − 0.0625 = 0.9375.
                float pull = Mathf.Clamp01(phase / Mathf.Max(0.05f, abilities.pullSeconds));
                float e = pull * pull;
                Vector2 rel = warp.From - at;
                float spin = e * 300f * Mathf.Deg2Rad;
                var rot = new Vector2(
                    rel.x * Mathf.Cos(spin) - rel.y * Mathf.Sin(spin),
                    rel.x * Mathf.Sin(spin) + rel.y * Mathf.Cos(spin));
                Vector2 p = at + rot * (1f - e);

                Place(vortex, at, FeltZ, R * 4.5f * size, -age * 600f);
                vortex.color = new Color(0.7f, 0.5f, 1f, 0.9f);

                if (ball)
                {
                    // Positions the view directly while it is pulled in, at z = -R.
                    ball.transform.localPosition = new Vector3(p.x, p.y, -R);
                    ball.transform.localScale = Vector3.one * Mathf.Max(0.001f, 1f - e * e);
                    hiddenBall = warp.Ball;
                }
            }
            else if (warp.Phase == BlackHolePhase.PlacingDestination && ball)
            {
                // Still gone until it really arrives at To.
                ball.transform.localScale = Vector3.one * 0.001f;
            }
            UpdateGrow();
        }

        void UpdateGrow()
        {
            if (grownBall < 0) return;
            BallView b = game.BallViewOf(grownBall);
            // Grows over 0.4 s on the cubic ease. At the midpoint the scale is 0.875.
            float k = Mathf.Clamp01((Time.time - growStart) / 0.4f);
            if (b) b.transform.localScale = Vector3.one * Mathf.Max(0.001f, Ease(k));
            // Stops scaling once it is full size, which leaves the view at scale 1.
            if (k >= 1f) grownBall = -1;
        }

        void RestoreBall()
        {
            CueBallHidden = false;
            // With no initialized game there are no views to reset, so only the indices are
            // cleared.
            if (!game || !game.IsInitialized) { grownBall = hiddenBall = -1; return; }
            // Both indices are tried. The null check skips any index that gives no view.
            foreach (int i in new[] { hiddenBall, grownBall })
            {
                BallView b = game.BallViewOf(i);
                if (b) b.transform.localScale = Vector3.one;
            }
            grownBall = hiddenBall = -1;
            // Refreshes the views after the scale reset so they match the game's state again.
            game.RefreshViews();
        }

        /// <summary>
        /// Cubic ease-out. Ease(0) = 0, Ease(0.5) = 0.875 and Ease(1) = 1.
        /// </summary>
        static float Ease(float x) => 1f - (1f - x) * (1f - x) * (1f - x);
    }
}
