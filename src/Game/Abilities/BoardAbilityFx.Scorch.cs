using UnityEngine;

namespace ElteRel.Game.Abilities
{
    /// <summary>The fire's hits: the part of the board visuals that answers <see cref="FireField.Scorched"/>.</summary>
    public sealed partial class BoardAbilityFx
    {
        /// <summary>
        /// A ball the fire turned flares where it was hit: a hot flash, flames licking off it as
        /// it carries on along its new heading, and sparks thrown the way the fire shoved it. A hit
        /// deep in the burn flares bigger than one grazing its rim. Each flare drawn is counted in
        /// <see cref="FireFlares"/>.
        /// </summary>
        void OnScorched(FireHit hit)
        {
            // Hits come from the physics step; with this or the game inactive nothing is drawn,
            // and nothing is counted.
            if (!isActiveAndEnabled || !game || !game.IsInitialized || !game.gameObject.activeInHierarchy) return;
            // Intensity runs from 0.4 at the burn's rim to 1 at its heart.
            float k = Mathf.Clamp01(hit.Intensity);
            Vector2 after = hit.VelocityAfter;
            // What the fire added to the ball: the new velocity less the old. With no change the
            // sparks go the way the ball goes.
            Vector2 shove = after - hit.VelocityBefore;
            Vector2 kick = shove.sqrMagnitude > 1e-8f ? shove.normalized
                : after.sqrMagnitude > 1e-8f ? after.normalized : Vector2.up;
            FireFlares++;

            // The flash rides a little way with the ball and swells as it fades.
            Emit("p_glow", hit.Position, after * 0.5f, 0.28f, R * 2f, R * (3f + 3f * k),
                 new Color(1f, 0.9f, 0.6f, 0.9f), new Color(1f, 0.4f, 0.05f, 0f), true);

            // Flames keep just behind the ball: they move at most of its new speed, so they
            // trail off it. Two at the rim, five at the heart.
            int flames = 2 + Mathf.RoundToInt(3f * k);
            for (int i = 0; i < flames; i++)
            {
                Emit("p_flame", hit.Position + Random.insideUnitCircle * R * 0.6f,
                     after * Random.Range(0.7f, 0.95f) + Random.insideUnitCircle * 0.04f,
                     Random.Range(0.22f, 0.4f), R * Random.Range(1.2f, 1.8f) * (0.6f + 0.4f * k), R * Random.Range(0.4f, 0.8f),
                     new Color(1f, 0.95f, 0.7f, 0.95f), new Color(1f, 0.3f, 0.05f, 0f),
                     true, Random.Range(-90f, 90f));
            }

            // Sparks fan out around the shove. Three at the rim, eight at the heart.
            int sparks = 3 + Mathf.RoundToInt(5f * k);
            for (int i = 0; i < sparks; i++)
            {
                Vector2 d = (kick + Random.insideUnitCircle * 0.6f).normalized;
                Emit("p_spark", hit.Position + d * R, d * Random.Range(0.3f, 0.8f) + after * 0.3f,
                     Random.Range(0.25f, 0.5f), R * 0.7f, R * 0.2f,
                     new Color(1f, 0.9f, 0.5f, 1f), new Color(1f, 0.3f, 0.05f, 0f), true);
            }
        }
    }
}
