using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Progression;
using UnityEngine;
using UE = UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>
    /// Purely cosmetic: draws the used ability's shot VFX in the table's own
    /// space. It never writes to the game; without it the table just looks as
    /// it always did.
    ///
    /// Effects play at the cue ball when the shot is taken; fire and poison
    /// flare once more where the cue ball first touches another ball.
    /// </summary>
    public class AbilityVfx : MonoBehaviour
    {
        public PoolGameManager game;
        public MatchAbilities abilities;

        // Shot-scoped effects, faded out and destroyed in LateUpdate:
        private readonly List<(LineRenderer line, float t0, float life)> bolts = new();
        private readonly List<(SpriteRenderer sr, float t0, float life, float fromR, float toR, Color c)> pulses = new();

        // The trail sits under this transform and is moved onto the cue ball
        // every frame.
        private TrailRenderer trail;
        private Material additive;

        // The visual of the shot in play, captured when the shot is taken, and
        // a latch so the contact flare plays only once per shot.
        private AbilityVisual shotVisual;
        private bool flareDone;

        public int ActiveEffects => bolts.Count + pulses.Count + (trail && trail.emitting ? 1 : 0);
        public bool TrailEmitting => trail && trail.emitting;
        public Color TrailColor => trail ? trail.startColor : Color.clear;

        /// <summary>
        /// Missing references fall back to components on the same GameObject. The material is
        /// DontSave and is destroyed in OnDestroy.
        /// </summary>
        private void Awake()
        {
            if (!game) game = GetComponent<PoolGameManager>();
            if (!abilities) abilities = GetComponent<MatchAbilities>();
            additive = new Material(Shader.Find("Sprites/Default")) { hideFlags = HideFlags.DontSave, name = "AbilityVfx" };
        }

        private void OnEnable()
        {
            if (game) { game.CollisionOccurred += OnCollision; game.StateChanged += OnState; }
            if (abilities) abilities.ShotTaken += OnShot;
        }

        /// <summary>
        /// Effects are cleared when the component is disabled, so nothing is left mid-fade on the
        /// table.
        /// </summary>
        private void OnDisable()
        {
            if (game) { game.CollisionOccurred -= OnCollision; game.StateChanged -= OnState; }
            if (abilities) abilities.ShotTaken -= OnShot;
            ClearAll();
        }

        private void OnDestroy()
        {
            ClearAll();
            if (additive) Destroy(additive);
        }

        private void OnShot(ShotInfo info, AbilityDefinition used)
        {
            // The contact flare is re-armed for every shot. With animations off, shotVisual is
            // None, so OnCollision also skips the flare.
            flareDone = false;
            // Accessibility: with gameplay animations off, no effect plays
            // for this shot at all.
            if (!PlayerDataService.Data.gameplayAnimations)
            {
                shotVisual = AbilityVisual.None;
                return;
            }
            shotVisual = used?.effects.visual ?? AbilityVisual.None;
            Vector2 at = game.CueBallPosition;
            switch (shotVisual)
            {
                case AbilityVisual.Lightning:
                    for (int i = 0; i < 5; i++) Bolt(at, info.Direction, 0.45f);
                    Pulse(at, new Color(0.6f, 0.85f, 1f, 0.9f), 0.35f, 2f, 7f);
                    StartTrail(new Color(0.55f, 0.85f, 1f, 0.9f), new Color(0.30f, 0.4f, 1f, 0f), 0.35f);
                    break;
                case AbilityVisual.Fire:
                    Pulse(at, new Color(1f, 0.5f, 0.15f, 0.9f), 0.3f, 2f, 5f);
                    StartTrail(new Color(1f, 0.8f, 0.3f, 0.95f), new Color(0.8f, 0.1f, 0.05f, 0f), 0.5f);
                    break;
                case AbilityVisual.Power:
                    Pulse(at, new Color(1f, 0.8f, 0.35f, 0.85f), 0.3f, 2f, 5f);
                    break;
                case AbilityVisual.Sand:
                    Pulse(at, new Color(0.95f, 0.76f, 0.45f, 0.5f), 0.6f, 1.6f, 5f);
                    break;
                case AbilityVisual.Smoke:
                    Pulse(at, new Color(0.7f, 0.72f, 0.78f, 0.4f), 0.6f, 1.5f, 5f);
                    break;
                case AbilityVisual.Anchor:
                    Pulse(at, new Color(0.95f, 0.75f, 0.35f, 0.55f), 0.5f, 1.6f, 5f);
                    break;
                case AbilityVisual.Poison:
                    Pulse(at, new Color(0.4f, 0.9f, 0.4f, 0.45f), 0.7f, 1.5f, 5f);
                    break;
            }

            // A trailing chalk paints a ribbon under any shot (unless lightning
            // or fire already draws a trail).
            if (shotVisual != AbilityVisual.Lightning && shotVisual != AbilityVisual.Fire
                && abilities && IsLocalPlayer(info.Player)
                && abilities.LocalLoadout.Chalk is { effect: ChalkEffect.ArcaneTrail })
                StartTrail(new Color(0.75f, 0.5f, 1f, 0.8f), new Color(0.4f, 0.2f, 1f, 0f), 0.4f);
        }

        // The arcane mark is a perk of your own chalk, not something the
        // opponent's ability paints over your cue ball.
        private bool IsLocalPlayer(int player)
        {
            var info = game.Rules as IPoolPlayerInfo;
            // A player counts as local when the rules don't expose player info.
            return info == null || info.IsHuman(player);
        }

        private void OnCollision(CollisionInfo c)
        {
            // Fire and Poison flare on the cue ball's first ball contact only;
            // cushion bounces don't flare them up.
            if ((shotVisual == AbilityVisual.Fire || shotVisual == AbilityVisual.Poison) && !flareDone
                && c.Kind == CollisionKind.Ball && (c.Ball == 0 || c.Other == 0))
            {
                flareDone = true;
                if (shotVisual == AbilityVisual.Poison)
                    Pulse(c.Position, new Color(0.35f, 0.9f, 0.35f, 0.4f), 0.7f, 1.5f, 5f);
                else
                {
                    Pulse(c.Position, new Color(1f, 0.55f, 0.1f, 0.95f), 0.45f, 1.5f, 9f);
                    Pulse(c.Position, new Color(1f, 0.9f, 0.5f, 0.9f), 0.25f, 1f, 4f);
                }
            }
        }

        private void OnState(GameState state)
        {
            // The trail lives only while the cue ball travels.
            if (state != GameState.Simulating && trail)
            {
                trail.emitting = false;
                // Clearing the visual also stops a late collision after the shot from flaring.
                shotVisual = AbilityVisual.None;
            }
        }

        private void LateUpdate()
        {
            if (trail && game && game.IsInitialized)
                trail.transform.position = game.transform.TransformPoint(
                    new Vector3(game.CueBallPosition.x, game.CueBallPosition.y, -0.003f));

            float now = Time.time;
            // The lists are walked backwards so RemoveAt doesn't skip entries. Objects destroyed
            // elsewhere are dropped as well.
            for (int i = bolts.Count - 1; i >= 0; i--)
            {
                var (line, t0, life) = bolts[i];
                // k is the fraction of life used, from 0 to 1. Alpha fades linearly to zero.
                float k = (now - t0) / life;
                if (!line || k >= 1f) { if (line) Destroy(line.gameObject); bolts.RemoveAt(i); continue; }
                var c = line.startColor;
                c.a = 1f - k;
                line.startColor = line.endColor = c;
            }
            for (int i = pulses.Count - 1; i >= 0; i--)
            {
                var (sr, t0, life, fromR, toR, color) = pulses[i];
                float k = (now - t0) / life;
                if (!sr || k >= 1f) { if (sr) Destroy(sr.gameObject); pulses.RemoveAt(i); continue; }
                // Ease-out growth. At k = 0.5, a 2-to-7 pulse is 75% of the way, or 5.75 ball
                // radii. Scale is the diameter, hence * 2.
                float r = game.Settings.ballRadius * Mathf.Lerp(fromR, toR, 1f - (1f - k) * (1f - k));
                sr.transform.localScale = Vector3.one * r * 2f;
                var c = color; c.a *= 1f - k;
                sr.color = c;
            }
        }

        private void StartTrail(Color head, Color tail, float seconds)
        {
            if (!trail)
            {
                var go = new GameObject("AbilityTrail");
                go.transform.SetParent(transform, false);
                trail = go.AddComponent<TrailRenderer>();
                trail.sharedMaterial = additive;
                trail.shadowCastingMode = UE.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
                trail.numCapVertices = 4;
                trail.minVertexDistance = 0.01f;
                trail.alignment = LineAlignment.TransformZ;
                trail.sortingOrder = -5; // under the balls, over the cloth
            }
            // Clear drops any ribbon left from the previous shot before the new colours and length
            // apply.
            trail.Clear();
            trail.time = seconds;
            // The ribbon is 1.6 ball radii wide at the head and tapers to 15% at the tail.
            trail.widthMultiplier = game.Settings.ballRadius * 1.6f;
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.15f));
            trail.startColor = head;
            trail.endColor = tail;
            trail.transform.position = game.transform.TransformPoint(
                new Vector3(game.CueBallPosition.x, game.CueBallPosition.y, -0.003f));
            trail.emitting = true;
        }

        /// <summary>
        /// The fixed seed gives the same bolt shapes in the same order each session.
        /// </summary>
        private readonly System.Random rng = new(99);

        private void Bolt(Vector2 from, Vector2 direction, float life)
        {
            var go = new GameObject("Bolt");
            go.transform.SetParent(game.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.sharedMaterial = additive;
            lr.shadowCastingMode = UE.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.widthMultiplier = game.Settings.ballRadius * 0.12f;
            lr.numCapVertices = 2;
            lr.sortingOrder = 12; // over the balls
            lr.startColor = lr.endColor = new Color(0.75f, 0.92f, 1f, 1f);

            float radius = game.Settings.ballRadius;
            float rot = (float)(rng.NextDouble() * 360.0);
            Vector2 d = Quaternion.Euler(0f, 0f, rot) * Vector2.right; // run along this axis
            // With a 40% chance, the bolt runs back along the shot line instead of at a random
            // angle.
            if (rng.NextDouble() < 0.4) d = -direction.normalized; // sometimes trace the shot backwards
            const int segs = 7;
            lr.positionCount = segs;
            // Each bolt is 3 to 6 ball radii long and starts 1.1 radii out, just off the ball's
            // edge. Its two ends are never jittered.
            float step = radius * (3f + 3f * (float)rng.NextDouble());
            Vector2 right = new(-d.y, d.x); // jitter axis
            // Bolts sit slightly in front of pulses (2r + 0.01) and sort above them (12 against
            // 11).
            float z = -(2f * radius + 0.012f); // over every ball
            for (int i = 0; i < segs; i++)
            {
                float u = i / (float)(segs - 1);
                float jitter = (i == 0 || i == segs - 1) ? 0f
                               : (((float)rng.NextDouble() - 0.5f) * radius * 1.2f);
                Vector2 p = from + d * (radius * 1.1f + step * u) + right * jitter;
                lr.SetPosition(i, new Vector3(p.x, p.y, z));
            }
            bolts.Add((lr, Time.time, life));
        }

        private void Pulse(Vector2 at, Color color, float life, float fromRadii, float toRadii)
        {
            var sr = PlaceholderSprites.CreateRenderer("Pulse", game.transform, PlaceholderSprites.Ring, color, 11);
            sr.transform.localPosition = new Vector3(at.x, at.y, -(2f * game.Settings.ballRadius + 0.01f));
            sr.sharedMaterial = additive;
            pulses.Add((sr, Time.time, life, fromRadii, toRadii, color));
        }

        /// <summary>
        /// Called on both disable and destroy. Entries already destroyed are skipped.
        /// </summary>
        private void ClearAll()
        {
            foreach (var (line, _, _) in bolts) if (line) Destroy(line.gameObject);
            bolts.Clear();
            foreach (var (sr, _, _, _, _, _) in pulses) if (sr) Destroy(sr.gameObject);
            pulses.Clear();
            if (trail) trail.emitting = false;
        }
    }
}
