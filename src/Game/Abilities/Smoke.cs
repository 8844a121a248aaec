using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// One activation of the Smoke Bomb. Covers the opponent of whoever dropped it;
    /// <see cref="SingleSeat"/> clouds cover <i>both</i>, for bot rounds only, where
    /// there is no opponent to do the clearing.
    /// </summary>
    public sealed class SmokeCloud
    {
        /// <summary>0 or 1: who dropped the cloud.</summary>
        public readonly int Owner;

        public readonly SmokeBombSettings Settings;

        /// <summary>Bot rounds have no second human, so the cloud covers both players and
        /// ends on the first blocked shot instead.</summary>
        public readonly bool SingleSeat;

        /// <summary>Opponent turns survived beneath it.</summary>
        public int OpponentTurns { get; private set; }
        public int Shots { get; private set; }
        public bool Ended { get; private set; }

        public SmokeCloud(int owner, SmokeBombSettings settings, int currentPlayer, bool singleSeat = false)
        {
            Owner = owner; Settings = settings; SingleSeat = singleSeat;
            // Dropped on the opponent's turn: that turn already counts.
            if (!singleSeat && currentPlayer != owner) OpponentTurns = 1;
        }

        /// <summary>Single-seat clouds cover every player; otherwise only the dropper's
        /// opponent is covered.</summary>
        public bool Covers(int player) => !Ended && (SingleSeat || player != Owner);

        /// <summary>The authority calls this on every turn change, whoever it is.</summary>
        public void OnTurn(int current)
        {
            // Single-seat clouds ignore turn changes and end only in OnShot.
            if (Ended || SingleSeat) return; // single-seat ends on its first shot
            if (current != Owner)
            {
                OpponentTurns++;
                return;
            }
            // Back on the dropper's own turn: end once enough opponent turns have passed.
            if (OpponentTurns >= Mathf.Max(1, Settings.turns)) End();
        }

        /// <summary>Called once per actual blocked shot on the covered seat.</summary>
        public void OnShot()
        {
            if (Ended) return;
            Shots++;
            // maxShots of 0 or less still ends after one shot. A single-seat cloud ends on its
            // first shot whatever the setting.
            if (SingleSeat || Shots >= Mathf.Max(1, Settings.maxShots)) End();
        }

        public void End() => Ended = true;
    }

    /// <summary>
    /// Deterministic rules clock for the Smoke Bomb.
    ///
    /// <see cref="Turns"/> counts every <b>shot completed</b> (foul included) under
    /// <i>either</i> seat. It resets when an activation lands or a shoot ends. Once
    /// <see cref="Due"/>, <see cref="ShouldArm"/> decides when the bot drops.
    /// </summary>
    public sealed class SmokeSchedule
    {
        public int EveryTurns { get; }

        /// <summary>Extra shots past <see cref="Due"/> that the bot may wait for a good
        /// moment. <b>0 = no hold</b> — it drops as soon as it is due.</summary>
        public int HoldTurns { get; }

        /// <summary>Shots completed since the last activation.</summary>
        public int Turns { get; private set; }

        /// <summary>Activations so far.</summary>
        public int Dropped { get; private set; }

        public bool Due => Turns >= EveryTurns;

        /// <summary>Shots left before the cap; 0 once due.</summary>
        public int TurnsUntil => Mathf.Max(0, EveryTurns - Turns);

        public SmokeSchedule(int everyTurns, int holdTurns)
        {
            // A due interval is never shorter than 2 shots, and a negative hold counts as 0.
            EveryTurns = Mathf.Max(2, everyTurns); HoldTurns = Mathf.Max(0, holdTurns);
        }

        /// <summary>A shot completed — foul included. Seat-blind on purpose.</summary>
        public void OnTurnPassed() => Turns++;

        /// <summary>The activation materialized over the felt: the whole budget is spent
        /// and a full one begins.</summary>
        public void OnDropped() { Turns = 0; Dropped++; }

        /// <summary>A shoot ends; a cap that survived it is not a head start on the next.</summary>
        public void Reset()
        {
            Turns = 0;
            // Dropped is kept, so the total survives a reset.
            consideredAt = -1;
        }

        // The turn id last considered, so a repeated query for it gets no second answer.
        int consideredAt = -1;

        /// <summary>
        /// True when the bot should drop <b>now</b>. <paramref name="turnId"/> is the
        /// shooting-turn id: each turn is considered once, and a repeated query for the
        /// same turn returns false.
        /// </summary>
        public bool ShouldArm(int turnId, bool safe, bool goodMoment)
        {
            // An unsafe or not-yet-due query does not use up the turn. A turn is consumed only
            // once it is due and safe.
            if (!Due || !safe || consideredAt == turnId) return false;
            consideredAt = turnId;
            // Example: EveryTurns 4 and HoldTurns 2. Due at 4 shots, it drops at the first good
            // moment, or on the first safe turn once 6 shots are reached.
            bool exhausted = Turns >= EveryTurns + HoldTurns;
            return HoldTurns == 0 || goodMoment || exhausted;
        }
    }

    /// <summary>
    /// Cosmetic half of the Smoke Bomb. Reacts only to the game's own signals —
    /// <see cref="MatchAbilities.SmokeStarted"/> / <see cref="MatchAbilities.SmokeEnded"/>
    /// — and the bomb's animation timer.
    /// </summary>
    public sealed class SmokeBombFx : MonoBehaviour
    {
        /// <summary>Sorting order of the blanket layers and the shell's shadow.</summary>
        const int BlanketOrder = 3;

        /// <summary>Sorting order of the billows; the shell and shockwave draw one above.</summary>
        const int BillowOrder = 4;

        // ---- Spawn → burst → spread → persist → clear choreography ------------

        /// <summary>Throw + fuse. The shell rides an arc from the dropping player's side
        /// and the instant of burst is this time into the throw.</summary>
        public const float ThrowSeconds = 0.50f;

        /// <summary>How long the headline pops take to grow from the burst point to their
        /// resting positions.</summary>
        public const float SpreadSeconds = 0.65f;

        /// <summary>Clear: billows lift and thin out, then everything is gone.</summary>
        public const float ClearSeconds = 1.1f;

        /// <summary>The headline pops over the cloth.</summary>
        const int Billows = 22;

        /// <summary>Extra wisps around the rim overhang.</summary>
        const int Wisps = 8;

        public MatchAbilities abilities;
        public PoolGameManager game;

        SmokeCloud cloud;

        // Renderer, resting point, size, spin speed, phase, and whether it is a rim wisp.
        readonly List<(SpriteRenderer r, Vector2 at, float size, float speed, float phase,
                       bool rim)> billows = new List<(SpriteRenderer, Vector2, float, float, float, bool)>();
        SpriteRenderer bomb, bombShadow, ring, blanket, blanket2;

        // Animation state. -1 = not running.
        float age = -1f;        // seconds since spawn
        float clearAge = -1f;   // seconds since the effect ended
        bool burst;
        Vector2 from, landing;
        float z;

        /// <summary>Raised once, at the instant the fuse runs out. Subscribe to this
        /// rather than polling: polling across frames can step clean past the burst.</summary>
        public static event Action<SmokeCloud> Burst;

        /// <summary>The cloud on screen, or null.</summary>
        public SmokeCloud Shown => cloud;

        public float Opacity { get; private set; }

        /// <summary>True once the burst has happened and this effect has been told so.</summary>
        public bool HasBurst => burst;

        public int BurstCount { get; private set; }

        /// <summary>Adds the effect to the abilities' object and hooks it up.</summary>
        public static SmokeBombFx Attach(MatchAbilities abilities)
        {
            var fx = abilities.gameObject.AddComponent<SmokeBombFx>();
            fx.abilities = abilities;
            fx.game = abilities.GetComponent<PoolGameManager>();

            // OnEnable already ran during AddComponent, before abilities was set, so it
            // subscribed to nothing. Toggle the component so it runs again now.
            fx.enabled = false;
            fx.enabled = true;
            return fx;
        }

        void OnEnable()
        {
            // Attach re-enables the component once abilities is set; until then this subscribes to
            // nothing.
            if (!abilities) return;
            abilities.SmokeStarted += OnStarted;
            abilities.SmokeEnded += OnEnded;
        }

        void OnDisable()
        {
            if (!abilities) return;
            abilities.SmokeStarted -= OnStarted;
            abilities.SmokeEnded -= OnEnded;
            // Removing the effect while disabled means no sprites stay behind with nothing to
            // update them.
            Clear();
        }

        /// <summary>
        /// Read on every use, so the choice in OnStarted and the one in OnEnded can differ.
        /// </summary>
        static bool Animate => PlayerDataService.Data.gameplayAnimations;

        void OnStarted(SmokeCloud s)
        {
            // A new cloud replaces whatever is showing, including one still clearing.
            Clear();
            if (!game || !game.Settings) return;
            cloud = s;

            var cfg = game.Settings;
            var table = cfg.table;
            float rw = cfg.railWidth;
            z = -(2f * cfg.ballRadius + 0.004f); // just above the felt

            // The centre of the table.
            landing = new Vector2(table.length * 0.5f, table.width * 0.5f);

            // Arc in from outside the table on the dropping player's side. Which seat is
            // dropping depends on the mode.
            bool upperSeat = game.Mode == GameMode.Online
                ? !game.IsLocallyControlled(s.Owner)
                : s.Owner == 1 && game.Mode == GameMode.VersusBot;
            from = upperSeat
                ? new Vector2(table.length + rw + 0.45f, table.width * 0.72f)
                : new Vector2(-rw - 0.35f, -rw + 0.10f);

            // Two blanket layers; the second one sways slowly over the first.
            blanket = Make("SmokeBlanket", SmokeArt.Blanket, BlanketOrder);
            blanket2 = Make("SmokeBlanketSwirl", SmokeArt.Blanket, BlanketOrder);

            // Overhang the rails a little.
            var span = new Vector2(table.length + 2f * rw + 0.16f, table.width + 2f * rw + 0.16f);
            blanket.transform.localPosition = new Vector3(landing.x, landing.y, z);
            var bs = SmokeArt.Blanket.bounds.size;
            // Divides by the sprite's own size, so the blanket spans exactly the table plus rails
            // and an extra 0.16.
            blanket.transform.localScale = new Vector3(span.x / bs.x, span.y / bs.y, 1f);

            blanket2.transform.localPosition = new Vector3(landing.x, landing.y, z - 0.0005f);
            // Slightly larger than the first layer (4% across, 8% down), and it sways ±2° in Step.
            blanket2.transform.localScale = new Vector3(span.x * 1.04f / bs.x, span.y * 1.08f / bs.y, 1f);

            // Deterministic scatter over the cloth + a ring past the rails, so the two
            // clients generate the same smoke.
            var rnd = new System.Random(s.Owner * 31 + game.ShotCount * 7919 + game.RackCount);

            // Lay the stock out on an even grid, then give each point a little jitter.
            int cols = 6, rows = Billows / cols;
            for (int i = 0; i < Billows; i++)
            {
                int gx = i % cols, gy = i / cols;
                var at = new Vector2((gx + 0.5f) / cols * table.length,
                                     (gy + 0.5f) / Mathf.Max(1, rows) * table.width)
                       + new Vector2((float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f) * 0.12f;
                // Size is 0.55–0.80, spin is ±15°/s, and phase is 0–2π radians.
                billows.Add((Make("SmokeBillow", SmokeArt.Puff, BillowOrder), at,
                             0.55f + 0.25f * (float)rnd.NextDouble(),
                             ((float)rnd.NextDouble() - 0.5f) * 30f, (float)rnd.NextDouble() * 6.28f, false));
            }
            for (int i = 0; i < Wisps; i++)
            {
                // Eight wisps 45° apart on an ellipse 0.6 rail widths past the cushions. Alternate
                // wisps spin opposite ways at 22°/s.
                float a = i / (float)Wisps * Mathf.PI * 2f;
                var at = landing + new Vector2(Mathf.Cos(a) * (table.length * 0.5f + rw * 0.6f),
                                               Mathf.Sin(a) * (table.width * 0.5f + rw * 0.6f));
                billows.Add((Make("SmokeWisp", SmokeArt.Puff, BillowOrder), at,
                             0.45f + 0.2f * (float)rnd.NextDouble(),
                             (i % 2 == 0 ? 1f : -1f) * 22f, (float)rnd.NextDouble() * 6.28f, true));
            }

            if (Animate)
            {
                // The shell: a tumbling cylinder on an arc with its own shadow under it.
                bomb = Make("SmokeBombBall", SmokeArt.Bomb, BillowOrder + 1);
                bombShadow = Make("SmokeBombShadow", PlaceholderSprites.SoftDisc, BlanketOrder);
                ring = Make("SmokeShock", SmokeArt.Ring, BillowOrder + 1);
                ring.enabled = false;
                age = 0f;
            }
            else
            {
                // Reduced-motion settings jump straight to the dense state.
                age = ThrowSeconds + SpreadSeconds;
                DoBurst();
            }
            // Lays the sprites out right away, so nothing shows at its creation state before the
            // first Update.
            Step(0f);
        }

        void OnEnded(SmokeCloud s)
        {
            // Ignores ended signals for any cloud other than the one on screen.
            if (s != cloud) return;
            if (!Animate) { Clear(); return; }
            clearAge = 0f;
        }

        SpriteRenderer Make(string name, Sprite sprite, int order)
        {
            var r = PlaceholderSprites.CreateRenderer(name, game.transform, sprite,
                                                      new Color(1f, 1f, 1f, 0f), order);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        void DoBurst()
        {
            // Burst fires at most once per cloud; Clear resets the flag for the next one.
            if (burst) return;
            burst = true;
            BurstCount++;
            Burst?.Invoke(cloud);
        }

        void Update()
        {
            if (cloud == null) return;
            Step(Time.deltaTime);
        }

        /// <summary>Drive the animation by <paramref name="dt"/>.</summary>
        public void Step(float dt)
        {
            if (cloud == null || !game || !game.Settings) return;
            float t = Time.time;

            if (age >= 0f) age += dt;

            // Density scales the blanket's opacity.
            float density = Mathf.Clamp(cloud.Settings.density, 0.6f, 1f);
            // While age is -1 this clamps to 0.
            float throwT = Mathf.Clamp01(age / ThrowSeconds);

            // The shell: a tumbling cylinder on a parabola from the dropping player's
            // side, its shadow underneath, until the fuse runs out.
            if (bomb)
            {
                bool airborne = !burst && throwT < 1f;
                bomb.enabled = bombShadow.enabled = airborne;
                if (airborne)
                {
                    var here = Vector2.Lerp(from, landing, throwT);
                    float rise = Mathf.Sin(throwT * Mathf.PI); // 0 -> 1 -> 0
                    bomb.transform.localPosition = new Vector3(here.x, here.y + rise * 0.18f, z - 0.002f);
                    // Turns 540°, one and a half turns, over the throw.
                    bomb.transform.localRotation = Quaternion.Euler(0f, 0f, -throwT * 540f);
                    bomb.transform.localScale = Vector3.one * (0.07f + 0.05f * rise);
                    bomb.color = Color.white;

                    // The shadow shows where the bomb will land before it has landed.
                    bombShadow.transform.localPosition = new Vector3(here.x, here.y, z + 0.001f);
                    bombShadow.transform.localScale = Vector3.one * (0.06f + 0.03f * (1f - rise));
                    bombShadow.color = new Color(0f, 0f, 0f, 0.35f * (1f - 0.5f * rise));
                }
            }

            // The burst: the shell vanishes and the billows are driven outward from here.
            if (!burst && throwT >= 1f) DoBurst();

            // Example: age 0.825 gives e = 0.325 / 0.65 = 0.5, and spreadE = 0.75.
            float e = burst ? Mathf.Clamp01((age - ThrowSeconds) / SpreadSeconds) : 0f;
            if (age < 0f) e = 1f; // not animating: already dense
            float spreadE = 1f - (1f - e) * (1f - e); // ease-out: boom, then settle

            // clearAge advances only inside this expression, so each Step call moves the clear on
            // by dt. Step(0) leaves it where it is.
            float clearT = clearAge >= 0f ? Mathf.Clamp01((clearAge += dt) / ClearSeconds) : 0f;
            float fade = 1f - Mathf.SmoothStep(0f, 1f, clearT);

            // The blanket reaches full density once e = 1 / 1.6 = 0.625, before the billows finish
            // spreading.
            Opacity = density * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(e * 1.6f)) * fade;

            // Shockwave ring.
            if (ring)
            {
                // The ring lasts 0.45 s from the burst, growing from 0.1 to 1.3 while fading out.
                float rt = burst ? Mathf.Clamp01((age - ThrowSeconds) / 0.45f) : 0f;
                ring.enabled = burst && rt < 1f;
                ring.transform.localPosition = new Vector3(landing.x, landing.y, z - 0.003f);
                ring.transform.localScale = Vector3.one * Mathf.Lerp(0.1f, 1.3f, rt);
                ring.color = new Color(0.85f, 0.86f, 0.9f, 0.55f * (1f - rt));
            }

            if (blanket)
            {
                blanket.color = new Color(0.10f, 0.105f, 0.115f, Opacity);
                // The undertone sways slowly over it: motion, not a readable silhouette.
                blanket2.color = new Color(0.22f, 0.23f, 0.25f, Opacity * 0.45f);
                blanket2.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 0.25f) * 2f);
            }

            for (int i = 0; i < billows.Count; i++)
            {
                var b = billows[i];
                if (!b.r) continue;

                var out_ = (b.at - landing);
                // Billows start at the landing point and spread to their resting points. While
                // clearing they drift up to 0.25 further out, and the wobble grows with e.
                var pos = Vector2.Lerp(landing, b.at, spreadE)
                        + out_.normalized * clearT * 0.25f // drift outward while clearing
                        + new Vector2(Mathf.Sin(t * 0.35f + b.phase), Mathf.Cos(t * 0.3f + b.phase * 1.3f)) * 0.03f * e;

                // Grows from 25% to full size over the spread, then another 25% while clearing.
                float size = b.size * Mathf.Lerp(0.25f, 1f, spreadE) * (1f + 0.25f * clearT);
                // Each later billow sits a touch nearer by index (at most about 0.0006), so
                // overlapping puffs keep a fixed depth order.
                b.r.transform.localPosition = new Vector3(pos.x, pos.y, z - 0.001f - i * 0.00002f);
                b.r.transform.localScale = Vector3.one * size;
                b.r.transform.localRotation = Quaternion.Euler(0f, 0f, b.phase * 57f + t * b.speed);

                // Wisps are lighter than the billows so they read against the surround.
                var tone = b.rim ? new Color(0.50f, 0.52f, 0.56f)
                                 : Color.Lerp(new Color(0.07f, 0.075f, 0.085f),
                                              new Color(0.20f, 0.21f, 0.23f), 0.5f + 0.5f * Mathf.Sin(b.phase));
                float a = (b.rim ? 0.5f : 0.9f) * Mathf.Clamp01(e * 2f) * fade;

                // Billows only show once burst.
                if (!burst) a = 0f;
                b.r.color = new Color(tone.r, tone.g, tone.b, a);
            }

            // Once clearing finishes, everything is destroyed and cloud becomes null, so Update
            // stops stepping.
            if (clearT >= 1f) Clear();
        }

        void Clear()
        {
            foreach (var b in billows)
                if (b.r) Destroy(b.r.gameObject);
            billows.Clear();

            foreach (var r in new[] { bomb, bombShadow, ring, blanket, blanket2 })
                if (r) Destroy(r.gameObject);
            bomb = bombShadow = ring = blanket = blanket2 = null;

            cloud = null;
            age = clearAge = -1f;
            burst = false;
            Opacity = 0f;
        }

        void OnDestroy() { Clear(); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Drops subscribers left from an earlier play session when statics are not reloaded.
            Burst = null;
        }
    }
}
