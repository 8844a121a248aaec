/*
 * Draws the shown PoisonTrail as two LineRenderers under the game transform, a wide halo and a
 * scrolling ooze band, with bubble motes rising along it. It also tints the cue's aura by the
 * current player's armed ability. After a touch, it turns the cue ball green with a pale halo and
 * trailing smoke puffs. MatchAbilities events set the state: TrailStarted binds the trail and
 * builds the lines, TrailEnded starts a fade, and TrailTouched activates poison and bursts smoke.
 * Update then runs aura, lines, motes and ball every frame. OnEnable subscribes only once
 * abilities is set, which Attach arranges.
 */
using System.Collections.Generic;
using UnityEngine;
using ElteRel.Core;
using ElteRel.Progression;

namespace ElteRel.Game.Abilities
{
    /// <summary>The trail and the poisoned ball.</summary>
    public sealed class PoisonTrailFx : MonoBehaviour
    {
        const int Order = -7;   // on the felt, under everything that plays on it
        const int MaxMotes = 8;

        /// <summary>
        /// Source of the trail events and of the match whose armed abilities set the aura colour.
        /// </summary>
        public MatchAbilities abilities;
        public PoolGameManager game;
        /// <summary>
        /// Found lazily among the game's children by UpdateAura when not assigned.
        /// </summary>
        public CueView cueView;

        public static readonly Color Green = new Color(0.35f, 1f, 0.35f);

        LineRenderer glow, core;   // wide halo + textured ooze band
        PoisonTrail trail;
        /// <summary>
        /// Point count last pushed to the LineRenderers; UpdateLines rebuilds only when the trail's
        /// count differs.
        /// </summary>
        int drawnPoints;
        Material oozeMaterial, haloMaterial;
        float fade = -1;   // < 0: live
        float nextMote;
        /// <summary>
        /// Each mote keeps its renderer, spawn time and drift velocity for UpdateMotes.
        /// </summary>
        readonly List<(SpriteRenderer sr, float born, Vector3 vel)> motes =
            new List<(SpriteRenderer, float, Vector3)>();

        public static PoisonTrailFx Attach(MatchAbilities abilities)
        {
            var fx = abilities.gameObject.AddComponent<PoisonTrailFx>();
            fx.abilities = abilities; fx.game = abilities.GetComponent<PoolGameManager>();
            // AddComponent already ran OnEnable while abilities was null, so it returned without
            // subscribing; the toggle runs OnDisable, which also calls ClearPoison, then OnEnable
            // with the fields in place.
            fx.enabled = false; fx.enabled = true;   // subscribe now that the fields are set
            return fx;
        }

        void OnEnable()
        {
            if (!abilities) return;
            abilities.TrailStarted += OnStarted;
            abilities.TrailEnded += OnEnded;
            abilities.TrailTouched += OnTouched;
        }
        void OnDisable()
        {
            if (!abilities) return;
            abilities.TrailStarted -= OnStarted;
            abilities.TrailEnded -= OnEnded;
            abilities.TrailTouched -= OnTouched;
            // Disabling also whitens the ball and drops the halo and all smoke.
            ClearPoison();
        }

        void OnDestroy()
        {
            // Both materials are HideAndDontSave, so they are not released with the scene and must
            // be destroyed here.
            if (oozeMaterial) Destroy(oozeMaterial);
            if (haloMaterial) Destroy(haloMaterial);
        }

        /// <summary>
        /// Builds one ribbon parented to the game transform, with no shadows and no points yet.
        /// </summary>
        LineRenderer MakeLine(string name, Material material, LineTextureMode mode)
        {
            var go = new GameObject(name);
            go.transform.SetParent(game.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // Local space means board coordinates from the trail map directly under the game
            // transform; TransformZ lays the ribbon flat in that plane.
            lr.useWorldSpace = false;
            lr.numCornerVertices = 4;
            lr.numCapVertices = 6;
            lr.alignment = LineAlignment.TransformZ;
            lr.textureMode = mode;
            lr.sharedMaterial = material;
            lr.sortingOrder = Order;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.positionCount = 0;
            return lr;
        }

        void OnStarted(PoisonTrail t)
        {
            trail = t; drawnPoints = 0; fade = -1;
            float w = t.Settings.halfWidth * 2f;
            // Both materials are created together once and reused by later trails, so checking the
            // ooze material covers both.
            if (!oozeMaterial)
            {
                var shader = Shader.Find("Sprites/Default");
                oozeMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave,
                                                      mainTexture = PoisonTextures.Ooze };
                haloMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave,
                                                      mainTexture = PoisonTextures.Halo };
            }
            // An x scale of 1/OozeTileLength, about 4.5, sets how often the ooze texture repeats
            // along the band in Tile mode.
            oozeMaterial.mainTextureScale = new Vector2(1f / OozeTileLength, 1);
            if (!glow) glow = MakeLine("PoisonGlow", haloMaterial, LineTextureMode.Stretch);
            if (!core) core = MakeLine("PoisonTrail", oozeMaterial, LineTextureMode.Tile);
            // With halfWidth 0.05, w is 0.1, the halo is 0.26 wide and the ooze band 0.125, so
            // both overhang the touch band.
            glow.widthMultiplier = w * 2.6f;
            core.widthMultiplier = w * 1.25f;
            // Emptied so the rebuild triggered by drawnPoints 0 pushes the new trail's points.
            glow.positionCount = core.positionCount = 0;
            glow.enabled = core.enabled = true;
        }
        /// <summary>
        /// Only the trail being shown fades; an end event for any other trail is ignored.
        /// </summary>
        void OnEnded(PoisonTrail t) { if (t == trail) fade = 0f; }

        void OnTouched(PoisonTrail t)
        {
            // Poison is switched on even when gameplay animations are off; only the burst of puffs
            // depends on that setting.
            poisonActive = true; nextSmoke = 0f;
            if (!PlayerDataService.Data.gameplayAnimations) return;
            var view = game.BallViewOf(0);
            // Fallback radius when the ball has no view.
            float r = view ? view.Radius : 0.044f;
            Vector3 at = game.transform.TransformPoint(
                new Vector3(t.TouchPoint.x, t.TouchPoint.y, -r * 1.4f));
            for (int i = 0; i < 4; i++) SpawnPuff(at, r, burst: true);
        }

        void Update()
        {
            if (!game || !abilities) return;
            UpdateAura();
            UpdateLines();
            UpdateMotes();
            UpdatePoisonedBall();
        }

        void UpdateAura()
        {
            if (!cueView) cueView = game.GetComponentInChildren<CueView>();
            if (!cueView || abilities.Match == null) return;
            // The aura follows the current player; with no player, no ability or nothing armed it
            // is Color.clear.
            var theirs = abilities.Match.Player(game.CurrentPlayer);
            var effect = (theirs != null && theirs.Armed && theirs.Ability != null)
                ? theirs.Ability.board : Progression.BoardEffect.None;
            cueView.SetAura(effect switch {
                Progression.BoardEffect.SmokeBomb => new Color(0.7f, 0.74f, 0.82f, 0.6f),
                Progression.BoardEffect.DesertDrift => new Color(0.95f, 0.72f, 0.38f, 0.75f),
                Progression.BoardEffect.PoisonTrail => new Color(0.35f, 1f, 0.35f, 0.75f),
                _ => Color.clear });
        }

        void UpdateLines()
        {
            if (!core || trail == null) return;
            var pts = trail.Points;
            // Record only appends, so a changed count is the signal to rebuild; both lines get the
            // same positions.
            if (pts.Count != drawnPoints)
            {
                drawnPoints = pts.Count;
                var v = new Vector3[pts.Count];
                for (int i = 0; i < pts.Count; i++)
                    v[i] = new Vector3(pts[i].x, pts[i].y, -0.002f);
                core.positionCount = glow.positionCount = v.Length;
                core.SetPositions(v); glow.SetPositions(v);
            }
            // Alpha is taken before fade advances: at fade 0.45 s it is 0.5, and it reaches 0 on
            // the first frame after 0.9 s. The lines are then emptied and the trail released,
            // which also stops new motes.
            float a = fade < 0 ? 1f : Mathf.Clamp01(1f - fade / 0.9f);
            if (fade >= 0f)
            {
                fade += Time.deltaTime;
                if (a <= 0f) { core.positionCount = glow.positionCount = 0; trail = null; return; }
            }
            // the ooze travels along the line
            oozeMaterial.mainTextureOffset = new Vector2(-Time.time * 0.035f, 0);
            // A slow pulse keeps the ooze band between 88% and 100% of its 0.92 alpha.
            float pulse = 0.94f + 0.06f * Mathf.Sin(Time.time * 1.1f);
            core.startColor = core.endColor = new Color(1, 1, 1, 0.92f * pulse * a);
            glow.startColor = glow.endColor = new Color(0.12f, 0.55f, 0.18f, 0.32f * a);
        }

        void UpdateMotes()
        {
            for (int i = motes.Count - 1; i >= 0; i--)
            {
                var m = motes[i];
                float age = Time.time - m.born;
                float life = 1.6f;
                // Motes live 1.6 s; ones whose renderer was destroyed elsewhere are also dropped
                // from the list.
                if (!m.sr || age > life) { if (m.sr) Destroy(m.sr.gameObject); motes.RemoveAt(i); continue; }
                m.sr.transform.localPosition += m.vel * Time.deltaTime;
                float k = age / life;
                // sin(k·π) fades each mote in and out, peaking at alpha 0.45 at 0.8 s.
                m.sr.color = new Color(0.65f, 1f, 0.6f, 0.45f * Mathf.Sin(k * Mathf.PI));
            }
            // Existing motes still age out above; new ones need a live, unfaded trail with at
            // least one segment and animations enabled.
            if (trail == null || fade >= 0 || trail.Points.Count < 2
                || !PlayerDataService.Data.gameplayAnimations) return;
            // At most one new mote every 0.25 s and never more than MaxMotes alive.
            if (Time.time < nextMote || motes.Count >= MaxMotes) return;
            nextMote = Time.time + 0.25f;
            var pts = trail.Points;
            var p = pts[Random.Range(0, pts.Count)];
            var sr = PlaceholderSprites.CreateRenderer("PoisonBubble", game.transform,
                PoisonTextures.Bubble, new Color(1, 1, 1, 0f), Order + 1);
            sr.transform.localPosition = new Vector3(p.x + Random.Range(-0.012f, 0.012f),
                p.y + Random.Range(-0.012f, 0.012f), -0.004f);
            sr.transform.localScale = Vector3.one * Random.Range(0.012f, 0.02f);
            // Each bubble drifts up at 0.006 to 0.018 per second with a small sideways wobble.
            motes.Add((sr, Time.time, new Vector3(Random.Range(-0.006f, 0.006f),
                                                  Random.Range(0.006f, 0.018f), 0)));
        }

        // ---- the ball -----------------------------------------------------
        // The cue ball turns green and smokes while it is poisoned.

        static readonly Color PoisonedBall = new Color(0.55f, 0.95f, 0.45f);
        static readonly Color SmokeYoung = new Color(0.55f, 0.85f, 0.45f);
        static readonly Color SmokeOld = new Color(0.42f, 0.50f, 0.42f);
        const int MaxSmoke = 22;
        const float SmokeLife = 1.9f;
        const float OozeTileLength = 0.22f;

        /// <summary>
        /// Per-puff state: size and peak alpha are fixed at spawn, and spin is degrees per second.
        /// </summary>
        struct Puff { public SpriteRenderer sr; public float born, size, spin,
                          peak; public Vector3 velocity; }
        readonly List<Puff> smoke = new List<Puff>();

        bool poisonActive;
        float poison, nextSmoke;
        bool tinted;
        SpriteRenderer ghostHalo;

        /// <summary>
        /// Exposes current poison level, smoke count, shown trail and ooze line for inspection.
        /// </summary>
        public float Poisoned => poison;
        public int SmokeCount => smoke.Count;
        public PoisonTrail Shown => trail;
        public LineRenderer Line => core;

        void ClearPoison()
        {
            poisonActive = false; poison = 0;
            var view = game ? game.BallViewOf(0) : null;
            if (view && tinted) view.SetTint(Color.white);
            tinted = false;
            if (ghostHalo) ghostHalo.enabled = false;
            foreach (var p in smoke) if (p.sr) Destroy(p.sr.gameObject);
            smoke.Clear();
        }

        void UpdatePoisonedBall()
        {
            // Poison holds only while a shot is simulating; when it stops, the level starts
            // draining.
            if (poisonActive && game.State != GameState.Simulating) poisonActive = false;
            // Full in 0.5 s at rate 2, clear in about 1.43 s at rate 0.7.
            poison = Mathf.MoveTowards(poison, poisonActive ? 1f : 0f,
                Time.deltaTime * (poisonActive ? 2f : 0.7f));   // sets faster than clears
            // Smoothstep easing: poison 0.25 gives t of about 0.156, and 0.5 gives 0.5.
            float t = poison * poison * (3f - 2f * poison);

            var view = game.BallViewOf(0);
            if (view)
            {
                // tinted allows one last write when poison reaches 0, which leaves t at 0 and the
                // tint white; after that the tint is left alone.
                if (poison > 0f || tinted)
                {
                    view.SetTint(Color.Lerp(Color.white, PoisonedBall, t));
                    tinted = poison > 0f;
                }
            }

            // a pale green halo around the poisoned ball
            if (view && t > 0.01f && view.gameObject.activeInHierarchy)
            {
                if (!ghostHalo)
                    ghostHalo = PlaceholderSprites.CreateRenderer("PoisonGhost", game.transform,
                        PlaceholderSprites.SoftDisc, Color.clear, 4);
                ghostHalo.enabled = true;
                float radius = view.Radius;
                // The halo is moved to the ball's world position each frame, offset 1.2 radii
                // along z, and breathes in size and alpha.
                ghostHalo.transform.position = view.transform.position + new Vector3(0, 0, -radius * 1.2f);
                ghostHalo.transform.localScale = Vector3.one * radius * (2.9f + 0.15f * Mathf.Sin(Time.time * 2f));
                ghostHalo.color = new Color(0.82f, 1f, 0.82f, t * (0.42f + 0.06f * Mathf.Sin(Time.time * 2f)));
            }
            else if (ghostHalo && ghostHalo.enabled) ghostHalo.enabled = false;

            // the smoke lives on, even after the ball is clean
            for (int i = smoke.Count - 1; i >= 0; i--)
            {
                // Puffs keep aging after poison clears and each is destroyed after SmokeLife
                // seconds.
                var p = smoke[i];
                float age = Time.time - p.born;
                if (!p.sr || age > SmokeLife) { if (p.sr) Destroy(p.sr.gameObject);
                    smoke.RemoveAt(i); continue; }
                float k = age / SmokeLife;
                var tr = p.sr.transform;
                // Drift slows to 40% of its spawn speed by the end of life.
                tr.position += p.velocity * (1f - 0.6f * k) * Time.deltaTime;
                // Scale eases out from 0.7 to 2.4 times size; at k 0.5 the factor is 0.7 +
                // 1.7·0.75, about 1.98.
                tr.localScale = Vector3.one * p.size * Mathf.Lerp(0.7f, 2.4f,
                    1f - (1f - k) * (1f - k));                 // blooms, then thins out
                tr.localRotation = Quaternion.Euler(0, 0, p.spin * age);
                // mostly see-through: fade in, hang, bleed away
                p.sr.color = Color.Lerp(SmokeYoung, SmokeOld, k)
                             * new Color(1, 1, 1,
                                 p.peak
                                 * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.35f))
                                 * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((k - 0.25f) / 0.75f))));
            }

            // New trickle puffs need a visible ball, eased poison of at least 0.3 and animations
            // on.
            if (!view || !view.gameObject.activeInHierarchy || t < 0.3f
                || !PlayerDataService.Data.gameplayAnimations) return;
            if (Time.time < nextSmoke || smoke.Count >= MaxSmoke) return;
            // A puff every 0.11 s while poisoned and every 0.22 s while draining, capped at
            // MaxSmoke alive.
            nextSmoke = Time.time + (poisonActive ? 0.11f : OozeTileLength);
            float r = view.Radius;
            // Jittered within ±0.3 radius of the ball's centre.
            Vector3 at = view.transform.position
                + new Vector3(Random.Range(-0.3f, 0.3f) * r,
                              Random.Range(-0.3f, 0.3f) * r, -r * 1.4f);
            SpawnPuff(at, r, burst: false);
        }

        /// <summary>
        /// Shared by the touch burst and the trickle; the burst form is larger, faster and slightly
        /// more opaque.
        /// </summary>
        void SpawnPuff(Vector3 worldPosition, float r, bool burst)
        {
            var tex = PoisonTextures.SmokePuffs;
            var sr = PlaceholderSprites.CreateRenderer("PoisonSmoke", game.transform,
                tex[Random.Range(0, tex.Length)], new Color(1, 1, 1, 0), 5);
            sr.transform.position = worldPosition;
            // drift off in a random heading, with a slight rise
            float heading = Random.Range(0f, Mathf.PI * 2f);
            // Burst puffs move at 0.06 to 0.12 and trickle puffs at 0.015 to 0.04, each plus a
            // fixed 0.02 rise.
            float speed = burst ? Random.Range(0.06f, 0.12f) : Random.Range(0.015f, 0.04f);
            Vector3 wander = new Vector3(Mathf.Cos(heading), Mathf.Sin(heading), 0) * speed
                             + new Vector3(0, 0.02f, 0);
            // Trickle peak alpha reuses OozeTileLength, 0.22, as its lower bound, so it ranges
            // from 0.22 to 0.32.
            smoke.Add(new Puff { sr = sr, born = Time.time, size = r * (burst ? Random.Range(1.6f, 2.2f)
                                                        : Random.Range(1.2f, 1.7f)),
                spin = Random.Range(-25f, 25f), peak = burst ? Random.Range(0.28f, 0.36f)
                                                     : Random.Range(OozeTileLength, 0.32f),
                velocity = wander });
            sr.transform.localScale = Vector3.one * 0.0001f;   // starts a point, blooms
            sr.transform.localRotation = Quaternion.Euler(0, 0, Random.Range(0f, 360f));
        }
    }
}
