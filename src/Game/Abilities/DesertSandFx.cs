using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game.Rules;
using ElteRel.Physics;
using ElteRel.Progression;
using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// The Desert Drift sand on the playmat: the cast wave sweeping the cloth,
    /// scattered rounded wind-blown dunes the balls plough through, dust kicking up
    /// as a ball bites in, and the dunes fading away when the cast ends. Cosmetic
    /// only. With the gameplay-animations setting off the patches still mark the
    /// sand at full strength, with no sweep, no wind and nothing kicked up -- the
    /// cast still reads.
    /// </summary>
    public sealed class DesertSandFx : MonoBehaviour
    {
        public static readonly Color Sand = new Color(0.86f, 0.70f, 0.45f);
        /// <summary>
        /// Every sand renderer shares this order. The different z offsets below separate patch,
        /// billow, wind and puff layers.
        /// </summary>
        const int Order = -7;
        const float WaveSeconds = 1.3f;
        const float FadeSeconds = 1.1f;
        const int MaxWind = 6, MaxPuffs = 10;
        public MatchAbilities abilities;
        public PoolGameManager game;

        readonly List<SpriteRenderer> patches = new List<SpriteRenderer>();
        readonly List<(SpriteRenderer r, float born, float life, Vector3 move, float size)> wind
            = new List<(SpriteRenderer, float, float, Vector3, float)>();
        readonly List<(SpriteRenderer r, float born, float size)> puffs
            = new List<(SpriteRenderer, float, float)>();

        DesertSand sand;
        float age = -1f;
        float fade = -1f;
        int dir = 1;
        float nextWind;
        readonly List<SpriteRenderer> front = new List<SpriteRenderer>();

        /// <summary>The sand currently shown (null between casts). Read-only,
        /// for tests.</summary>
        public DesertSand Shown => sand;
        /// <summary>0..1 progress of the wave crossing the table.</summary>
        public float Wave => age < 0f ? 0f : Mathf.Clamp01(age / WaveSeconds);
        /// <summary>Patch renderers currently drawn (read by tests).</summary>
        public int PatchCount => patches.Count;

        /// <summary>
        /// AddComponent runs OnEnable at once, while abilities is still null, so it subscribes
        /// nothing. Toggling enabled runs it again with abilities set.
        /// </summary>
        public static DesertSandFx Attach(MatchAbilities abilities)
        {
            var fx = abilities.gameObject.AddComponent<DesertSandFx>();
            fx.abilities = abilities;
            fx.game = abilities.GetComponent<PoolGameManager>();
            fx.enabled = false;
            fx.enabled = true;
            return fx;
        }

        void OnEnable()
        {
            // Without abilities there is nothing to subscribe to.
            if (!abilities) return;
            abilities.SandStarted += OnStarted;
            abilities.SandEnded += OnEnded;
        }

        void OnDisable()
        {
            if (!abilities) return;
            abilities.SandStarted -= OnStarted;
            abilities.SandEnded -= OnEnded;
            Clear();
        }

        /// <summary>Gameplay animations on? With it off the wave is skipped, the
        /// patches show at full strength from the start, and no wind or dust is
        /// drawn.</summary>
        static bool Animate => PlayerDataService.Data.gameplayAnimations;

        void OnStarted(DesertSand s)
        {
            // Removes any earlier cast's renderers and event handler before the new cast is drawn.
            Clear();                                   // a solo rerun could start a new sand early
            if (!game) return;
            sand = s;
            sand.BallInSand += OnBallInSand;
            // Starting age at WaveSeconds makes Wave 1, so every patch shows fully on the first
            // frame.
            age = Animate ? 0f : WaveSeconds;          // dressing waits; patches already mark it
            fade = -1f;
            // Even owners' wind blows toward +x, odd owners' toward -x. This sets the wave's start
            // rail and the direction of the streaks.
            dir = s.Owner % 2 == 0 ? 1 : -1;           // the wind blows along the owner's bed
            foreach (var patch in s.Patches)
            {
                var r = PlaceholderSprites.CreateRenderer("SandPatch", game.transform,
                    SandArt.Patch, new Color(1f, 1f, 1f, 0f), Order);
                r.transform.localPosition = new Vector3(patch.Center.x, patch.Center.y, -0.0015f);
                float d = patch.Radius * 2f;                        // patch sprite is a unit square
                r.transform.localScale = new Vector3(d, d, 1f);
                // The angle comes from the centre, so one layout always draws the same way. A
                // centre at (1, 0.5) turns 163.5°.
                r.transform.localRotation = Quaternion.Euler(0f, 0f, (patch.Center.x * 137f + patch.Center.y * 53f) % 360f);
                patches.Add(r);
            }
            if (Animate)
            {
                var t0 = game.Settings.table;
                const int billows = 6;                  // one tall sweeping billow per row
                for (int k = 0; k < billows; k++)
                {
                    var f = PlaceholderSprites.CreateRenderer("SandFront", game.transform,
                        SandArt.Billow, new Color(1f, 1f, 1f, 0f), Order);
                    // One billow at the middle of each sixth of the table width.
                    f.transform.localPosition = new Vector3(0f, t0.width * (k + 0.5f) / billows, -0.0020f);
                    front.Add(f);
                }
            }
        }

        void OnEnded(DesertSand s)
        {
            // An end for a sand other than the one shown is ignored.
            if (s != sand) return;
            fade = 0f;                                 // the dunes blow away, then vanish
        }

        void OnBallInSand(int ball, Vector2 at)
        {
            // At most 10 puffs at once. None are drawn with animations off.
            if (!Animate || puffs.Count >= MaxPuffs || !game) return;
            var r = PlaceholderSprites.CreateRenderer("SandPuff", game.transform,
                SandArt.Billow, new Color(1f, 1f, 1f, 0f), Order);
            r.transform.localPosition = new Vector3(at.x, at.y, -0.003f);
            puffs.Add((r, Time.time, game.Settings.ballRadius * 3.2f));
        }

        void Clear()
        {
            // Unsubscribe before dropping the reference; the sand could otherwise still call back
            // into this component.
            if (sand != null) sand.BallInSand -= OnBallInSand;
            sand = null;
            foreach (var r in patches) if (r) Destroy(r.gameObject);
            foreach (var r in front) if (r) Destroy(r.gameObject);
            foreach (var w in wind) if (w.r) Destroy(w.r.gameObject);
            foreach (var p in puffs) if (p.r) Destroy(p.r.gameObject);
            patches.Clear();
            front.Clear();
            wind.Clear();
            puffs.Clear();
            age = fade = -1f;
        }

        void Update()
        {
            if (!game || sand == null) { UpdatePuffs(); return; }
            var t = game.Settings.table;
            // Once age reaches WaveSeconds it stops advancing. Wave clamps any overshoot from the
            // last frame.
            if (age < WaveSeconds) age += Time.deltaTime;
            float p = Wave;
            // The wave crosses the table over the cast and holds at the far rail
            // from then on, until the cast ends.
            float edge = dir > 0
                ? Mathf.Lerp(-0.15f, t.length + 0.15f, p)
                : Mathf.Lerp(t.length + 0.15f, -0.15f, p);
            for (int k = 0; k < front.Count; k++)
            {
                var line = front[k];
                if (!line) continue;
                // Each row surges along the wind, trailing slightly behind the others.
                float surge = Mathf.Sin(Time.time * 6f + k * 1.7f) * 0.03f;
                // Odd rows sit 0.05 behind, against the wind.
                line.transform.localPosition = new Vector3(edge + surge - dir * (k % 2) * 0.05f,
                    line.transform.localPosition.y, -0.0020f);
                // Each billow swells and shrinks as it rolls.
                float stretch = t.width / 6f * (1.6f + 0.25f * Mathf.Sin(Time.time * 3f + k));
                line.transform.localScale = new Vector3(stretch, stretch, 1f);
                line.transform.localRotation = Quaternion.Euler(0f, 0f, Time.time * 90f * dir + k * 40f);
                // Billows peak at alpha 0.55 midway across. At the end they go fully transparent
                // but stay until Clear.
                float live = p < 1f ? Mathf.Sin(p * Mathf.PI) * 0.55f : 0f;
                line.color = new Color(1f, 1f, 1f, live);
            }

            // Read before fade advances, so the first frame after the end still draws at full
            // alpha.
            float fadeC = fade < 0f ? 0f : Mathf.Clamp01(fade / FadeSeconds);
            if (fade >= 0f) fade += Time.deltaTime;

            // Patches appear as the wave reaches them, and spread out while they
            // fade when the cast ends.
            for (int i = 0; i < patches.Count && i < sand.Patches.Count; i++)
            {
                var r = patches[i];
                if (!r) continue;
                var patch = sand.Patches[i];
                // Distance the wave edge has passed the patch's leading rim. A patch is revealed
                // over its own diameter: radius 0.1 with the edge 0.05 past the rim gives 0.25.
                // The 0.05 floor keeps tiny patches from dividing by almost nothing.
                float ahead = dir > 0
                    ? edge - (patch.Center.x - patch.Radius)
                    : (patch.Center.x + patch.Radius) - edge;
                float reveal = p >= 1f ? 1f : Mathf.Clamp01(ahead / Mathf.Max(0.05f, patch.Radius * 2f));
                float a = 0.62f * reveal * (1f - fadeC);     // steady player sand tone
                r.color = new Color(1f, 1f, 1f, a);
                // Growth compounds every frame, about e^0.165 ≈ 1.18 times over the 1.1 s fade.
                if (fade >= 0f) r.transform.localScale *= 1f + Time.deltaTime * 0.15f;
            }

            UpdateWind(t);
            UpdatePuffs();
            // When the fade completes, everything is destroyed and sand goes back to null.
            if (fade >= FadeSeconds) Clear();
        }

        // Streaks pouring off the dunes in the wind. Kept sparse and short-lived:
        // dressing, not a mask over the balls.
        void UpdateWind(PoolTableConfig t)
        {
            // The patch-count check matters: Random.Range(0, 0) returns 0, and indexing an empty
            // list would throw.
            if (Animate && fade < 0f && wind.Count < MaxWind && Time.time >= nextWind && sand.Patches.Count > 0)
            {
                nextWind = Time.time + Random.Range(0.4f, 0.9f);
                var patch = sand.Patches[Random.Range(0, sand.Patches.Count)];
                var r = PlaceholderSprites.CreateRenderer("SandWind", game.transform,
                    Random.value < 0.5f ? SandArt.Streak : SandArt.Grains, new Color(1f, 1f, 1f, 0f), Order);
                // Streaks spawn within 70% of the radius, so they start on the dune.
                var at = patch.Center + (Vector2)Random.insideUnitCircle * patch.Radius * 0.7f;
                r.transform.localPosition = new Vector3(at.x, at.y, -0.0025f);
                float s0 = patch.Radius * Random.Range(0.6f, 1.1f);
                wind.Add((r, Time.time, Random.Range(1.2f, 2f),
                    new Vector3(dir * Random.Range(0.05f, 0.12f), Random.Range(-0.02f, 0.02f), 0f), s0));
            }
            for (int i = wind.Count - 1; i >= 0; i--)
            {
                var w = wind[i];
                float u = (Time.time - w.born) / w.life;
                // Walking backwards lets RemoveAt work without skipping the next entry.
                if (!w.r || u >= 1f) { if (w.r) Destroy(w.r.gameObject); wind.RemoveAt(i); continue; }
                w.r.transform.localPosition += w.move * Time.deltaTime;
                w.r.transform.localScale = new Vector3(w.size * 1.6f, w.size * 0.6f, 1f);   // a whipped-out streak
                w.r.transform.localRotation = Quaternion.Euler(0f, 0f, dir > 0 ? 0f : 180f);
                // Alpha rises to 0.35 at mid-life and back to zero.
                w.r.color = new Color(1f, 1f, 1f, 0.35f * Mathf.Sin(u * Mathf.PI));
            }
        }

        // Dust kicking up where a ball bites into the dune: a small puff that
        // grows and fades, independent of the wave.
        void UpdatePuffs()
        {
            for (int i = puffs.Count - 1; i >= 0; i--)
            {
                var pf = puffs[i];
                // This local age is the puff's fraction of its 0.9 s life. It hides the wave's age
                // field.
                float age = (Time.time - pf.born) / 0.9f;
                if (!pf.r || age >= 1f) { if (pf.r) Destroy(pf.r.gameObject); puffs.RemoveAt(i); continue; }
                // A puff grows from 0.6 to 1.4 times its size while its alpha falls from 0.5 to 0.
                float s = pf.size * (0.6f + 0.8f * age);
                pf.r.transform.localScale = new Vector3(s, s, 1f);
                pf.r.color = new Color(1f, 1f, 1f, 0.5f * (1f - age));
            }
        }
    }
}
