/*
 * Builds a night backdrop behind the pool table and animates it. Create attaches the component,
 * hands it the game manager and runs Build once, which reads the table and rail sizes from the
 * settings. Build lays out textured quads and sprites as children, layered by sorting order and
 * small z offsets, and records the pieces that move. Update then drives those recorded lists every
 * frame when gameplay animations are on. The materials and meshes made by Quad are owned here and
 * freed in OnDestroy.
 */
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Physics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElteRel.Game.Stage
{
    /// <summary>The courtyard at night, behind the table: a painted night panorama with its moon, a carpet
    /// field with its woven border and two crests, moonlight, the table's contact shadow, stone lanterns
    /// with warm glows, drifting ground mist and rising motes. Built as one backdrop GameObject of unlit
    /// meshes and sprites under the given parent.</summary>
    public sealed class MoonlitCourtyardView : MonoBehaviour
    {
        /// <summary>
        /// Every material made by Quad goes here so OnDestroy can free it.
        /// </summary>
        List<Material> materials = new List<Material>();
        List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Glows whose alpha Update varies around the stored base alpha. The phase puts each glow
        /// out of step with the others. MoonHalo is not added, so it stays steady.
        /// </summary>
        List<(SpriteRenderer renderer, float baseAlpha, float phase)> lights = new List<(SpriteRenderer, float, float)>();
        /// <summary>
        /// Rising motes: rest position, phase and speed, all fixed in Build.
        /// </summary>
        List<(SpriteRenderer renderer, Vector3 basePos, float phase, float speed)> motes = new List<(SpriteRenderer, Vector3, float, float)>();
        /// <summary>
        /// Mist puffs: rest position, phase, speed and the horizontal sway amplitude.
        /// </summary>
        List<(SpriteRenderer renderer, Vector3 basePos, float phase, float speed, float drift)> mist = new List<(SpriteRenderer, Vector3, float, float, float)>();

        /// <summary>
        /// Base depths. Backdrop layers step down from Below in steps of 1e-4 so stacked layers get
        /// distinct depths. Props sit at PropZ.
        /// </summary>
        const float Below = 0.01f, PropZ = 0.008f;
        /// <summary>
        /// ShadowOrder and PropOrder share -37. Lanterns, mist and motes count upward from
        /// PropOrder inside Build.
        /// </summary>
        const int GroundOrder = -40, RugOrder = -39, LightOrder = -38, ShadowOrder = -37, PropOrder = -37;

        PoolGameManager game;
        /// <summary>
        /// Counts the stone lanterns placed by Build, which is four after it runs.
        /// </summary>
        public int Props { get; private set; }

        /// <summary>Moon disc centre and radius in playfield metres.</summary>
        public Vector2 MoonCentre { get; private set; }
        /// <summary>
        /// Fixed at 0.17 in Build. The moon halo is sized from it.
        /// </summary>
        public float MoonRadius { get; private set; }

        public static Component Create(PoolGameManager game, Transform parent)
        {
            GameObject go = new GameObject("MoonlitCourtyard");
            go.transform.SetParent(parent, false);
            MoonlitCourtyardView v = go.AddComponent<MoonlitCourtyardView>();
            // game must be set before Build, because Build reads game.Settings straight away.
            v.game = game;
            v.Build();
            return v;
        }

        void Build()
        {
            PoolSettings s = game.Settings;
            PoolTableConfig t = s.table;
            float wall = s.railWidth, length = t.length, width = t.width;
            Vector2 centre = new Vector2(length, width) * 0.5f;
            // Table plus the rail width on every side.
            Vector2 outer = new Vector2(length, width) + Vector2.one * (2f * wall);

            // The painted night panorama in the horizon band.
            Rect pano = NinjaArt.PanoramaRect(length, width, wall);
            Quad("NightPanorama", NinjaArt.Panorama(length, width, wall), pano, pano.size, Below, GroundOrder);
            MoonCentre = NinjaArt.MoonCentre(length, width, wall);
            // For example, the halo below gets 0.17 × 5 = 0.85 as its diameter scale.
            MoonRadius = 0.17f;

            // Carpet under the table: the tiled field with its woven border sliced around it,
            // and a crest above and below the table.
            Vector2 carpet = outer + new Vector2(0.24f, 0.5f);
            // The carpet is the outer rect grown by 0.24 in length and 0.5 in width, centred on
            // the table.
            Rect carpetRect = new Rect(centre - carpet * 0.5f, carpet);
            // Tiling carpet / 0.9 repeats the field once per 0.9 m. A 3.6 m carpet shows four
            // repeats.
            Quad("CarpetField", NinjaArt.CarpetField, carpetRect, carpet / 0.9f, Below - 1e-4f, RugOrder);
            SpriteRenderer rim = Sprite("CarpetBorder", NinjaArt.CarpetBorder, Color.white,
                new Vector3(centre.x, centre.y, Below - 2e-4f), Vector2.one, LightOrder);
            rim.drawMode = SpriteDrawMode.Sliced;
            rim.transform.localScale = Vector3.one * 0.5f;
            // Halving the scale and doubling the size keeps the border's world size equal to the
            // carpet. It also draws the sliced edges at half their native width.
            rim.size = carpet / 0.5f;
            Sprite("Crest", NinjaArt.Crest, Color.white,
                new Vector3(length * 0.5f, width + wall + 0.15f, Below - 3e-4f), Vector2.one * 0.22f, PropOrder);
            Sprite("Crest", NinjaArt.Crest, Color.white,
                new Vector3(length * 0.5f, -wall - 0.15f, Below - 3e-4f), Vector2.one * 0.22f, PropOrder);

            // Moonlight over the carpet: a pale blue wash, and a cool halo around the moon.
            lights.Add((Sprite("Moonlight", PlaceholderSprites.SoftDisc, new Color(0.55f, 0.66f, 0.95f, 0.16f),
                new Vector3(centre.x, centre.y, Below - 5e-4f), new Vector2(outer.x + 1.2f, outer.y + 1f), LightOrder), 0.16f, 0f));
            Sprite("MoonHalo", PlaceholderSprites.SoftDisc, new Color(0.75f, 0.82f, 1f, 0.22f),
                new Vector3(MoonCentre.x, MoonCentre.y, Below - 4e-4f), Vector2.one * MoonRadius * 5f, LightOrder);

            // contact shadow under the table
            SpriteRenderer shadow = Sprite("TableShadow", StageArt.TableShadow, Color.white,
                new Vector3(centre.x, centre.y - 0.03f, Below - 9e-4f), Vector2.one, ShadowOrder);
            shadow.drawMode = SpriteDrawMode.Sliced;
            shadow.transform.localScale = Vector3.one * 0.25f;
            // Quarter scale with size divided by 0.25 gives a world size of outer + 0.34, with
            // thinner sliced edges.
            shadow.size = (outer + Vector2.one * 0.34f) / 0.25f;

            int order = PropOrder;
            // sideX puts the lanterns 0.14 outside the carpet's ends. cornerY puts them 0.05
            // inside its long edges.
            float sideX = carpet.x * 0.5f + 0.14f, cornerY = carpet.y * 0.5f - 0.05f;
            // Stone lanterns at the four corners of the carpet, each with its warm vigil light
            foreach ((float sx, float sy) in new[] { (-1f, 1f), (1f, 1f), (-1f, -1f), (1f, -1f) })
            {
                Vector2 l = centre + new Vector2(sx * sideX, sy * cornerY);
                lights.Add((Sprite("LanternGlow", PlaceholderSprites.SoftDisc, new Color(1f, 0.66f, 0.30f, 0.34f),
                    new Vector3(l.x, l.y + 0.08f, Below - 6e-4f), Vector2.one * 0.62f, LightOrder), 0.34f, l.x * 3.1f + l.y));
                // order++ gives the lanterns orders -37 to -34 and leaves order at -33. Mist then
                // uses -32 and motes use -31.
                Sprite("StoneLantern", NinjaArt.StoneLantern, Color.white, new Vector3(l.x, l.y, PropZ), Vector2.one * 0.26f, order++);
                Props++;
            }

            // drifting ground mist along the horizon, off both ends of the table
            System.Random rnd = new System.Random(23);
            float horizon = NinjaArt.HorizonY(width);
            for (int i = 0; i < 8; i++)
            {
                // Even indices go left of the table and odd ones go right. Each sits 0.25 to 1.35
                // beyond the rail.
                float x = (i % 2 == 0 ? -wall - 0.25f - (float)rnd.NextDouble() * 1.1f
                                      : length + wall + 0.25f + (float)rnd.NextDouble() * 1.1f);
                // The offset runs from -0.14 to +0.21 around the horizon.
                float y = horizon + ((float)rnd.NextDouble() - 0.4f) * 0.35f;
                SpriteRenderer r = Sprite("Mist", PlaceholderSprites.SoftDisc, new Color(0.62f, 0.70f, 0.88f, 0.10f),
                    new Vector3(x, y, PropZ - 5e-4f), new Vector2(0.9f + (float)rnd.NextDouble() * 0.6f, 0.16f + (float)rnd.NextDouble() * 0.08f), order + 1);
                // The phase lies in 0–6.28, speed in 0.05–0.10 and sway in 0.18–0.32.
                mist.Add((r, r.transform.localPosition, (float)rnd.NextDouble() * 6.28f, 0.05f + (float)rnd.NextDouble() * 0.05f, 0.18f + (float)rnd.NextDouble() * 0.14f));
            }

            // motes rising through the courtyard
            for (int i = 0; i < 14; i++)
            {
                float x = (i % 2 == 0 ? -wall - 0.15f - (float)rnd.NextDouble() * 1.2f
                                      : length + wall + 0.15f + (float)rnd.NextDouble() * 1.2f);
                // Unlike mist, motes start anywhere across the table's width.
                float y = (float)rnd.NextDouble() * width;
                SpriteRenderer r = Sprite("Mote", PlaceholderSprites.SoftDisc, new Color(0.8f, 0.86f, 1f, 0.4f),
                    new Vector3(x, y, PropZ - 1e-3f), Vector2.one * (0.01f + (float)rnd.NextDouble() * 0.012f), order + 2);
                // A speed of 0.4–1.0 scales both the rise and the twinkle in Update.
                motes.Add((r, r.transform.localPosition, (float)rnd.NextDouble() * 6.28f, 0.4f + (float)rnd.NextDouble() * 0.6f));
            }
        }

        // ---------- quad helper ----------

        void Quad(string name, Texture2D tex, Rect rect, Vector2 tiles, float z, int order)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.sortingOrder = order;
            // Each quad gets its own material so each can carry its own texture. It is registered
            // for OnDestroy.
            Material mat = new Material(Shader.Find("Sprites/Default")) { name = name, hideFlags = HideFlags.DontSave };
            mat.mainTexture = tex; materials.Add(mat);
            mr.sharedMaterial = mat;

            Mesh mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave }; meshes.Add(mesh);
            // The corners go bottom-left, top-left, top-right, bottom-right, matching the UVs and
            // the two triangles 0-1-2 and 0-2-3.
            mesh.vertices = new[] { new Vector3(rect.xMin, rect.yMin, z), new Vector3(rect.xMin, rect.yMax, z),
                                    new Vector3(rect.xMax, rect.yMax, z), new Vector3(rect.xMax, rect.yMin, z) };
            // UVs run to tiles rather than 1, so the texture repeats only if it is set to wrap.
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, tiles.y), new Vector2(tiles.x, tiles.y), new Vector2(tiles.x, 0) };
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
        }

        SpriteRenderer Sprite(string name, Sprite sprite, Color color, Vector3 pos, Vector2 size, int order)
        {
            SpriteRenderer r = PlaceholderSprites.CreateRenderer(name, transform, sprite, color, order);
            r.transform.localPosition = pos;
            // size is a scale on the sprite's native size, not a size in metres.
            r.transform.localScale = new Vector3(size.x, size.y, 1f);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        // ---------- life ----------

        void Update()
        {
            // When animations are off, every piece keeps whatever colour and position it last had.
            if (!ElteRel.Progression.PlayerDataService.Data.gameplayAnimations) return;
            float t = Time.time;
            foreach ((SpriteRenderer r, float baseAlpha, float phase) in lights)
            {
                // Skips renderers that have already been destroyed.
                if (!r) continue;
                // The alpha stays between 0.88 and 1.0 of the base. A lantern at 0.34 wavers
                // between about 0.30 and 0.34.
                Color c = r.color; c.a = baseAlpha * (0.94f + 0.06f * Mathf.Sin(t * 2.1f + phase) * Mathf.Sin(t * 3.3f + phase * 1.7f));
                r.color = c;
            }
            foreach ((SpriteRenderer r, Vector3 basePos, float phase, float speed, float drift) in mist)
            {
                if (!r) continue;
                r.transform.localPosition = basePos + new Vector3(Mathf.Sin(t * speed + phase) * drift, Mathf.Sin(t * speed * 0.7f + phase) * 0.02f, 0);
                // Mist alpha swings between 0.07 and 0.12. It starts at 0.10 when built.
                Color c = r.color; c.a = 0.07f + 0.05f * (0.5f + 0.5f * Mathf.Sin(t * speed * 1.3f + phase));
                r.color = c;
            }
            foreach ((SpriteRenderer r, Vector3 basePos, float phase, float speed) in motes)
            {
                if (!r) continue;
                // A sawtooth rise from -0.15 to +0.15 above the rest point, then a jump back. At
                // speed 0.5 it climbs 0.01 per second, so one climb takes 30 s.
                r.transform.localPosition = basePos + new Vector3(Mathf.Sin(t * 0.2f * speed + phase) * 0.05f, Mathf.Repeat(t * 0.02f * speed + phase, 0.3f) - 0.15f, 0);
                // The twinkle swings the alpha between 0.15 and 0.45.
                Color c = r.color; c.a = 0.15f + 0.30f * (0.5f + 0.5f * Mathf.Sin(t * speed + phase));
                r.color = c;
            }
        }

        void OnDestroy()
        {
            // Only the objects made by Quad are freed here. The sprites come from the art classes
            // and are left alone.
            foreach (Material m in materials) if (m) Destroy(m);
            foreach (Mesh m in meshes) if (m) Destroy(m);
        }
    }
}
