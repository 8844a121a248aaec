/*
 * Builds the Witch Garden scenery under the table once, when Create runs Build, and then only
 * animates it. Build reads the table size and rail width from the game settings and lays out
 * several layers: a ground quad, a violet glow, a sliced dusk vignette, a sliced table shadow,
 * props around the rails, and fireflies. The props are sorted so lower ones draw on top. Build
 * also fills the twinkle list, which Update reads every frame to fade and drift the fireflies.
 * OnDestroy frees the ground mesh and material, because Build created them with new.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using ElteRel.Core;
using ElteRel.Physics;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// The Witch Garden room: a painted ground quad under the table, a violet glow,
    /// a dusk vignette and the table's shadow, trees, pumpkins and mushrooms around
    /// the rails with small lights of their own, and blinking fireflies along the
    /// long sides.
    /// </summary>
    public sealed class WitchGardenView : MonoBehaviour
    {
        /// <summary>
        /// The z layers step down from the ground (0.01) through glow 0.0095, dusk 0.0093, shadow
        /// 0.0091 and props 0.008 to fireflies at 0.007.
        /// </summary>
        const float Below = 0.01f;                // the ground, far below the action
        const float PropZ = 0.008f;               // the single height layer
        /// <summary>
        /// Sorting orders rise from ground to props; the props then count upward from PropOrder,
        /// and the fireflies take the slot after the last prop.
        /// </summary>
        const int GroundOrder = -40;
        const int LightOrder = -39;
        const int ShadowOrder = -38;
        const int PropOrder = -37;

        PoolGameManager game;
        /// <summary>
        /// Both are created in Build and owned by this view, so OnDestroy must destroy them.
        /// </summary>
        Material groundMaterial;
        Mesh groundMesh;

        /// <summary>The props placed around the rails.</summary>
        public int Props { get; private set; }

        /// <summary>
        /// game has to be assigned before Build, because Build reads game.Settings straight away.
        /// </summary>
        public static Component Create(PoolGameManager game, Transform parent)
        {
            var go = new GameObject("WitchGarden");
            go.transform.SetParent(parent, false);
            var view = go.AddComponent<WitchGardenView>();
            view.game = game;
            view.Build();
            return view;
        }

        void Build()
        {
            var settings = game.Settings;
            var table = settings.table;
            var rail = settings.railWidth;
            var size = new Vector2(table.length, table.width);
            // The table plus one rail width on each side. For example, a 2.54 by 1.27 table with a
            // 0.1 rail gives 2.74 by 1.47.
            var ground = size + Vector2.one * (2f * rail);

            // The field, one quad of painted grass, below the balls.
            var groundGo = new GameObject("GardenGround");
            groundGo.transform.SetParent(transform, false);
            var gRenderer = groundGo.AddComponent<MeshRenderer>();
            gRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            gRenderer.receiveShadows = false;
            gRenderer.sortingOrder = GroundOrder;
            groundMaterial = new Material(Shader.Find("Sprites/Default"))
            { name = "GardenGround", hideFlags = HideFlags.DontSave, mainTexture = StageArt.Ground };
            gRenderer.sharedMaterial = groundMaterial;
            // The UVs are the quad's world coordinates, so the painting tiles in world space.
            var gEx = ground * 0.5f + Vector2.one * 3.6f;
            groundMesh = new Mesh { name = "GardenGround", hideFlags = HideFlags.DontSave };
            var gv = new[]
            {
                size * 0.5f + new Vector2(-gEx.x, -gEx.y), size * 0.5f + new Vector2(-gEx.x, gEx.y),
                size * 0.5f + new Vector2(gEx.x, gEx.y), size * 0.5f + new Vector2(gEx.x, -gEx.y),
            };
            var gVerts = new Vector3[4];
            var gUV = new Vector2[4];
            for (var i = 0; i < 4; i++)
            {
                gVerts[i] = new Vector3(gv[i].x, gv[i].y, Below);
                gUV[i] = gv[i];
            }
            groundMesh.vertices = gVerts;
            groundMesh.uv = gUV;
            groundMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Two triangles, 0-1-2 and 0-2-3, cover the four corners listed above.
            groundMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            groundMesh.RecalculateBounds();
            groundGo.AddComponent<MeshFilter>().sharedMesh = groundMesh;

            // A violet pool of light around the table.
            Sprite("VioletGlow", PlaceholderSprites.SoftDisc, new Color(0.55f, 0.25f, 0.9f, 0.42f),
                new Vector3(size.x * 0.5f, size.y * 0.5f, 0.0095f), new Vector2(ground.x + 2.4f, ground.y + 1.9f), LightOrder);

            // The dusk vignette, 9-sliced.
            var dusk = Sprite("Dusk", CarpetArt.Vignette, Color.white,
                new Vector3(size.x * 0.5f, size.y * 0.5f, 0.0093f), Vector2.one, LightOrder);
            // In sliced mode the size is in the sprite's own units, so the scale set below
            // multiplies the size and the borders alike.
            dusk.drawMode = SpriteDrawMode.Sliced;
            const float skirt = 3.5f;
            dusk.transform.localScale = new Vector3(skirt, skirt, 1f);
            // Dividing by skirt cancels the scale, so the world size is ground + 7.2 while the
            // borders are drawn 3.5 times larger. For a 2.74 ground width this gives a size of
            // 2.84 and a world width of 9.94.
            dusk.size = (ground + Vector2.one * (0.2f + 2f * skirt)) / skirt;

            // The table's shadow on the ground, 9-sliced.
            var shadow = Sprite("TableShadow", StageArt.TableShadow, Color.white,
                new Vector3(size.x * 0.5f, size.y * 0.5f - 0.02f, 0.0091f),
                Vector2.one, ShadowOrder);
            shadow.drawMode = SpriteDrawMode.Sliced;
            shadow.transform.localScale = Vector3.one * 0.25f;
            // Same trick with a 0.25 scale: the world size is ground + 0.22, and the shadow's
            // borders are shrunk to a quarter.
            shadow.size = (ground + Vector2.one * 0.22f) / 0.25f;

            // The props around the rails, drawn back to front by their height on screen.
            var n = table.length;
            var w = table.width;
            var topY = w + rail;
            var botY = -rail;
            var o = new List<(string kind, int variant, float x, float y, float scale)>();
            void Add(string kind, int variant, float x, float y, float scale) => o.Add((kind, variant, x, y, scale));
            Add("tree", 0, -rail - 0.36f, topY + 0.02f, 0.85f);
            Add("tree", 1, n + rail + 0.36f, topY + 0.02f, 0.85f);
            Add("tree", 1, -rail - 0.42f, botY - 0.42f, 0.70f);
            Add("tree", 0, n + rail + 0.42f, botY - 0.42f, 0.70f);
            Add("tree", 0, n * 0.5f - 0.60f, topY + 0.26f, 0.6f);
            Add("tree", 1, n * 0.5f + 0.70f, topY + 0.24f, 0.62f);
            Add("pumpkin", 0, n * 0.12f, topY + 0.05f, 0.2f);
            Add("pumpkin", 1, n * 0.36f, topY + 0.06f, 0.15f);
            Add("pumpkin", 2, n * 0.63f, topY + 0.05f, 0.18f);
            Add("pumpkin", 0, n * 0.88f, topY + 0.06f, 0.16f);
            Add("pumpkin", 2, -rail - 0.12f, botY - 0.2f, 0.26f);
            Add("pumpkin", 0, n * 0.2f, botY - 0.3f, 0.24f);
            Add("pumpkin", 1, n * 0.45f, botY - 0.26f, 0.18f);
            Add("pumpkin", 0, n * 0.74f, botY - 0.32f, 0.26f);
            Add("pumpkin", 2, n + rail + 0.12f, botY - 0.22f, 0.22f);
            Add("pumpkin", 1, -rail - 0.15f, w * 0.35f, 0.18f);
            Add("pumpkin", 0, n + rail + 0.15f, w * 0.62f, 0.2f);
            Add("mushrooms", 0, n * 0.25f, topY + 0.04f, 0.16f);
            Add("mushrooms", 1, n * 0.5f, topY + 0.04f, 0.15f);
            Add("mushrooms", 0, n * 0.76f, topY + 0.04f, 0.14f);
            Add("mushrooms", 1, n * 0.06f, botY - 0.12f, 0.17f);
            Add("mushrooms", 0, n * 0.33f, botY - 0.14f, 0.15f);
            Add("mushrooms", 1, n * 0.6f, botY - 0.13f, 0.16f);
            Add("mushrooms", 0, n * 0.94f, botY - 0.12f, 0.15f);
            Add("mushrooms", 0, -rail - 0.12f, w * 0.72f, 0.15f);
            Add("mushrooms", 1, n + rail + 0.12f, w * 0.25f, 0.15f);
            // Sorting descends by y, so the highest props get the lowest sorting order and lower
            // props overlap them.
            o.Sort((a, b) => b.y.CompareTo(a.y));
            var order = PropOrder;
            foreach (var (kind, variant, x, y, scale) in o)
            {
                // Any kind other than tree or pumpkin is treated as mushrooms.
                var sprite = kind == "tree" ? StageArt.Tree(variant) : kind == "pumpkin" ? StageArt.Pumpkin(variant) : StageArt.Mushrooms(variant);
                var bottom = new Vector3(x, y, PropZ);
                // A small orange light for the pumpkins, a pale violet one for the mushrooms.
                if (kind == "pumpkin")
                    Sprite("PumpkinLight", PlaceholderSprites.SoftDisc, new Color(1f, 0.55f, 0.15f, 0.35f),
                        bottom + new Vector3(0f, scale * 0.35f, 0.0001f), Vector2.one * scale * 2.6f, LightOrder);
                else if (kind == "mushrooms")
                    Sprite("MushroomLight", PlaceholderSprites.SoftDisc, new Color(0.6f, 0.4f, 1f, 0.3f),
                        bottom + new Vector3(0f, scale * 0.4f, 0.0001f), Vector2.one * scale * 2.4f, LightOrder);
                // The 26 props take orders -37 through -12, which leaves order at -11, so the
                // fireflies draw at -10, above every prop.
                Sprite(kind, sprite, Color.white, bottom, Vector2.one * scale, order++);
                Props++;
            }

            // Fireflies along the long sides, alternating top and bottom, in one of
            // two tints, each blinking at its own rate.
            var rng = new System.Random(7);
            // Even indices go above the top rail and odd ones below the bottom rail, with x spread
            // from 0.5 beyond one rail end to 0.5 beyond the other.
            for (var i = 0; i < 22; i++)
            {
                var u = (float)rng.NextDouble();
                var pos = i % 2 == 0
                    ? new Vector2(Mathf.Lerp(-rail - 0.5f, n + rail + 0.5f, u), topY + 0.03f + (float)rng.NextDouble() * 0.45f)
                    : new Vector2(Mathf.Lerp(-rail - 0.5f, n + rail + 0.5f, u), botY - 0.04f - (float)rng.NextDouble() * 0.5f);
                var tint = rng.NextDouble() < 0.5 ? new Color(0.85f, 0.75f, 1f) : new Color(1f, 0.9f, 0.6f);
                var twinkle = Sprite("Twinkle", StageArt.Twinkle, tint, new Vector3(pos.x, pos.y, 0.007f),
                    Vector2.one * (0.025f + (float)rng.NextDouble() * 0.030f), order + 1);
                // Each entry stores the rest position, a phase from 0 to about 2π, and a speed
                // from 0.8 to 2.2.
                twinkles.Add((twinkle, twinkle.transform.localPosition, (float)rng.NextDouble() * 6.28f, 0.8f + (float)rng.NextDouble() * 1.4f));
            }
        }

        /// <summary>
        /// size becomes localScale, so for sliced sprites the callers overwrite the scale
        /// afterwards and set their size to match.
        /// </summary>
        SpriteRenderer Sprite(string name, Sprite sprite, Color color, Vector3 pos, Vector2 size, int order)
        {
            var renderer = PlaceholderSprites.CreateRenderer(name, transform, sprite, color, order);
            renderer.transform.localPosition = pos;
            renderer.transform.localScale = new Vector3(size.x, size.y, 1f);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        /// <summary>
        /// Filled only by Build and read by Update; entries are never removed.
        /// </summary>
        readonly List<(SpriteRenderer sprite, Vector3 rest, float phase, float speed)> twinkles = new List<(SpriteRenderer, Vector3, float, float)>();

        void Update()
        {
            var now = Time.time;
            // Read every frame, so changing the animation setting takes effect during the match.
            var motion = Progression.PlayerDataService.Data.gameplayAnimations;
            // The twinkles breathe in and out of their tint and drift slightly;
            // with animations off they hold a steady glow.
            foreach (var (sprite, rest, phase, speed) in twinkles)
            {
                // Skips renderers that were destroyed elsewhere.
                if (!sprite) continue;
                // breath stays within 0 to 1, so alpha stays within 0.25 to 1. The steady 0.8
                // gives 0.25 + 0.75 × 0.64 = 0.73.
                var breath = motion ? 0.5f + 0.5f * Mathf.Sin(now * speed + phase) : 0.8f;
                var c = sprite.color;
                c.a = 0.25f + 0.75f * breath * breath;
                sprite.color = c;
                // The drift is at most ±0.02 in x and ±0.015 in y around rest. With motion off the
                // position is not reset here.
                if (motion)
                    sprite.transform.localPosition = rest + new Vector3(
                        Mathf.Sin(now * 0.3f + phase) * 0.020f,
                        Mathf.Sin(now * 0.45f + phase * 2f) * 0.015f, 0f);
            }
        }

        void OnDestroy()
        {
            // The mesh and material were created by Build and are not released with the renderers,
            // so they are destroyed here.
            if (groundMaterial) Object.Destroy(groundMaterial);
            if (groundMesh) Object.Destroy(groundMesh);
        }
    }
}
