/*
 * Builds a painted harbour backdrop around a pool table once, then animates parts of it every
 * frame. Create attaches the component, hands it the game manager and calls Build. Build reads the
 * table length, width and rail width from the game's settings and places a ground quad, a tiled
 * carpet, lights, shadows and props around the playing area, which runs from the origin to
 * (length, width). While placing things, Build fills the glint, gull, palm and bobbing lists that
 * Update drives. It also fills the material and mesh lists that Quad creates, and OnDestroy frees
 * those.
 */
using System;
using System.Collections.Generic;
using ElteRel.Core;
using UnityEngine;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// The Pirate Harbour setting: a harbour ground with a dock around the table,
    /// a carpet field filling the space around it, a sunset glow, palms, ships,
    /// barrels, a treasure chest, gulls and glinting reflections. Everything is
    /// drawn on low sorting orders, behind the table itself.
    /// </summary>
    public sealed class PirateHarbourView : MonoBehaviour
    {
        /// <summary>
        /// Below is the depth of the ground quad. Later layers step their z down from 0.0099 to
        /// 0.006, but the sorting orders below do the main layering.
        /// </summary>
        const float Below = 0.01f;
        const float PropZ = 0.008f;
        const int GroundOrder = -40;
        const int RugOrder = -39;
        const int LightOrder = -38;
        const int ShadowOrder = -37;
        /// <summary>
        /// PropOrder equals ShadowOrder, so each prop is drawn at an offset above it (palms +1,
        /// ships +2) to stay over its own shadow.
        /// </summary>
        const int PropOrder = -37;

        /// <summary>
        /// Runtime assets created by Quad with DontSave; OnDestroy destroys them because they
        /// belong to no scene object.
        /// </summary>
        readonly List<Material> materials = new List<Material>();
        readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Per glint: phase in radians and speed in radians per second for the alpha pulse in
        /// Update.
        /// </summary>
        readonly List<(SpriteRenderer ren, Vector3 basePos, float phase, float speed)> glints
            = new List<(SpriteRenderer, Vector3, float, float)>();
        /// <summary>
        /// Per gull: the loop centre, the loop radius, a start phase and an angular speed in
        /// radians per second.
        /// </summary>
        readonly List<(SpriteRenderer ren, Vector2 center, float radius, float phase, float speed)> gulls
            = new List<(SpriteRenderer, Vector2, float, float, float)>();
        /// <summary>
        /// Phase is derived from the palm's anchor so palms sway out of step.
        /// </summary>
        readonly List<(Transform t, float phase)> palms = new List<(Transform, float)>();
        /// <summary>
        /// basePos is kept so Update adds the bob to a fixed position instead of to the last
        /// frame's value.
        /// </summary>
        readonly List<(Transform t, Vector3 basePos, float phase)> bobbing
            = new List<(Transform, Vector3, float)>();

        /// <summary>
        /// Stays null until Create sets it, and Build dereferences it with !, so Build must run
        /// after the assignment.
        /// </summary>
        PoolGameManager? game;

        /// <summary>
        /// Counts placed props: 6 palms, 2 ships, 4 barrels, plus the chest and the lone barrel,
        /// for 14 in total. Shadows, glows, glints and gulls are not counted.
        /// </summary>
        public int Props { get; private set; }
        /// <summary>
        /// Set in Build, which uses it to line up the barrels and the chest and to keep glints off
        /// the dock.
        /// </summary>
        public Rect Dock { get; private set; }

        /// <summary>
        /// The game manager is assigned before Build because Build reads its settings. SetParent
        /// with false keeps local coordinates, so everything is positioned relative to the parent.
        /// </summary>
        public static Component Create(PoolGameManager game, Transform parent)
        {
            var go = new GameObject("PirateHarbour");
            go.transform.SetParent(parent, false);
            var view = go.AddComponent<PirateHarbourView>();
            view.game = game;
            view.Build();
            return view;
        }

        void Build()
        {
            var settings = game!.Settings;
            var table = settings.table;
            float rw = settings.railWidth;
            float L = table.length;
            float W = table.width;
            // c is the table centre and tableOuter is the table plus a rail on each side. With
            // L=2, W=1 and rw=0.1, c is (1, 0.5) and tableOuter is (2.2, 1.2).
            var c = new Vector2(L, W) * 0.5f;
            var tableOuter = new Vector2(L, W) + Vector2.one * (2f * rw);

            var harbour = PirateArt.HarbourRect(L, W, rw);

            // 1. Harbour ground.
            Quad("Harbour", PirateArt.Harbour(L, W, rw),
                harbour, Vector2.one, Below, GroundOrder);

            Dock = PirateArt.DockRect(L, W, rw);

            // 2. Carpet field filling the space around the table.
            Vector2 rugInner = tableOuter + new Vector2(0.24f, 0.50f);
            // The rect is centred on c. In the example, rugInner is (2.44, 1.70), so the rect
            // starts at (-0.22, -0.35). Dividing by 0.90 repeats the carpet texture every 0.9
            // units, about 2.71 by 1.89 tiles.
            var rugRect = new Rect(c - rugInner * 0.5f, rugInner);
            Quad("CarpetField", PirateArt.CarpetField, rugRect,
                rugInner / 0.90f, 0.0099f, RugOrder);

            // Border band: a sliced sprite so the edge stays crisp.
            var border = Sprite("CarpetBorder", PirateArt.CarpetBorder, Color.white,
                new Vector3(c.x, c.y, 0.0098f), Vector2.one, LightOrder);
            border.drawMode = SpriteDrawMode.Sliced;
            border.transform.localScale = Vector3.one * 0.5f;
            // The size is in local units and the scale is 0.5, so rugInner / 0.5 gives a world
            // size of exactly rugInner. The sliced edges render at half size.
            border.size = rugInner / 0.5f;

            // Crests above and below the rails.
            Sprite("Crest", PirateArt.Crest, Color.white,
                new Vector3(L * 0.5f, W + rw + 0.15f, 0.009699999f), Vector2.one * 0.22f, PropOrder);
            // Mirror of the previous crest, 0.15 below the bottom rail instead of above the top
            // rail.
            Sprite("Crest", PirateArt.Crest, Color.white,
                new Vector3(L * 0.5f, -rw - 0.15f, 0.009699999f), Vector2.one * 0.22f, PropOrder);

            // Warm sunset glow and a soft light over the table area.
            var sun = PirateArt.SunGlow(L, W, rw);
            // Orange glow, 2.6 units across at 0.22 alpha, centred on the point PirateArt.SunGlow
            // returns.
            Sprite("SunsetGlow", PlaceholderSprites.SoftDisc,
                new Color(1f, 0.60f, 0.30f, 0.22f),
                new Vector3(sun.x, sun.y, 0.0095f), Vector2.one * 2.6f, LightOrder);

            // Faint warm light reaching 0.6 units past the rails sideways and 0.5 units past them
            // top and bottom.
            Sprite("TableLight", PlaceholderSprites.SoftDisc,
                new Color(1f, 0.85f, 0.60f, 0.10f),
                new Vector3(c.x, c.y, 0.0095f),
                new Vector2(tableOuter.x + 1.2f, tableOuter.y + 1.0f), LightOrder);

            // 3. Soft shadow under the table.
            var shadow = Sprite("TableShadow", StageArt.TableShadow, Color.white,
                new Vector3(c.x - 0.03f, c.y - 0.04f, 0.0091f), Vector2.one, ShadowOrder);
            // Sliced so the soft edge keeps its width however large the table is.
            shadow.drawMode = SpriteDrawMode.Sliced;
            shadow.transform.localScale = Vector3.one * 0.25f;
            // The padding of 0.34 adds 0.17 per side. Dividing by the 0.25 scale gives a world
            // size of tableOuter + 0.34, which is (2.54, 1.54) in the example, and the shadow sits
            // offset down and left.
            shadow.size = (tableOuter + Vector2.one * 0.34f) / 0.25f;

            // 4. Palms around the table, each with its own ground shadow.
            var palmAnchors = new[]
            {
                (x: -rw - 1.15f, y: W + rw + 0.75f, s: 0.62f),
                (x: -rw - 0.85f, y: W + rw + 1.00f, s: 0.50f),
                (x: L + rw + 1.10f, y: W + rw + 0.80f, s: 0.60f),
                (x: -rw - 1.20f, y: -rw - 0.70f, s: 0.58f),
                (x: L + rw + 0.95f, y: -rw - 0.85f, s: 0.64f),
                (x: L + rw + 1.35f, y: -rw - 0.55f, s: 0.48f),
            };
            // Anchors lie outside the rails: three beyond the top rail and three beyond the
            // bottom, split between the left and right ends. s is the palm's scale.
            foreach (var p in palmAnchors)
            {
                // Shadow is offset down-left by (0.08, 0.10), at 90% of the palm's size, on the
                // order just under the palm.
                Sprite("PalmShadow", PlaceholderSprites.SoftDisc,
                    new Color(0f, 0f, 0f, 0.30f),
                    new Vector3(p.x - 0.08f, p.y - 0.10f, 0.0085f),
                    Vector2.one * p.s * 0.9f, ShadowOrder);
                var palm = Sprite("Palm", PirateArt.Palm, Color.white,
                    new Vector3(p.x, p.y, PropZ), Vector2.one * p.s, PropOrder + 1);
                palms.Add((palm.transform, p.x * 1.7f + p.y));
                Props++;
            }

            // 5. Distant ships out on the water, bobbing gently.
            var shipOrder = PropOrder + 2;
            // Each tuple is position, uniform scale and z rotation in degrees. The ships are
            // tinted grey-violet at 0.9 alpha.
            var shipAnchors = new[]
            {
                (new Vector3(-rw - 1.55f, W * 0.20f, PropZ), 0.42f, 80f),
                (new Vector3(L + rw + 1.55f, W * 0.78f, PropZ), 0.38f, -100f),
            };
            foreach (var (pos, scale, angle) in shipAnchors)
            {
                var ship = Sprite("DistantShip", PirateArt.Ship,
                    new Color(0.82f, 0.80f, 0.85f, 0.9f),
                    pos, new Vector2(scale, scale), shipOrder);
                ship.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
                // The x position doubles as the bob phase, so the two ships move out of step.
                bobbing.Add((ship.transform, ship.transform.localPosition, pos.x));
                Props++;
            }
            // Raises the order to PropOrder + 3 so barrel shadows draw above the ships and the
            // barrels draw above their shadows.
            shipOrder++;

            // 6. Barrels along the dock edges with soft ground shadows.
            float bxA = Dock.xMin + 0.09f;
            // Barrels sit 0.09 inside the dock's left and right edges, placed at fractions of the
            // table width along y.
            float bxB = Dock.xMax - 0.09f;
            var barrelAnchors = new[]
            {
                (bxA, W * 0.05f, 0.11f),
                (bxA + 0.02f, W * 0.15f, 0.09f),
                (bxB, W * 0.92f, 0.11f),
                (bxB - 0.010f, W * 0.82f, 0.09f),
            };
            foreach (var (x, y, sc) in barrelAnchors)
            {
                Sprite("BarrelShadow", PlaceholderSprites.SoftDisc,
                    new Color(0f, 0f, 0f, 0.35f),
                    new Vector3(x - 0.015f, y - 0.020f, 0.0085f),
                    Vector2.one * sc * 1.2f, shipOrder);
                Sprite("Barrel", PirateArt.Barrel, Color.white,
                    new Vector3(x, y, PropZ), Vector2.one * sc, shipOrder + 1);
                Props++;
            }

            // 7. Treasure chest left of the dock: ground shadow and a warm glow.
            Sprite("ChestShadow", PlaceholderSprites.SoftDisc,
                new Color(0f, 0f, 0f, 0.35f),
                new Vector3(Dock.xMin - 0.32f, W * 0.62f + 0.07f, 0.0085f),
                new Vector2(0.26f, 0.20f), shipOrder);
            // The chest sits 0.30 left of the dock. Its shadow lies slightly left and below it,
            // and the glow draws one order above the chest.
            Sprite("TreasureChest", PirateArt.Chest, Color.white,
                new Vector3(Dock.xMin - 0.30f, W * 0.62f + 0.10f, PropZ),
                new Vector2(0.22f, 0.22f), shipOrder + 1);
            Sprite("ChestGlow", PlaceholderSprites.SoftDisc,
                new Color(1f, 0.80f, 0.35f, 0.25f),
                new Vector3(Dock.xMin - 0.30f, W * 0.62f + 0.08f, 0.0078f),
                Vector2.one * 0.34f, shipOrder + 2);
            // A lone barrel right of the dock.
            Sprite("Barrel", PirateArt.Barrel, Color.white,
                new Vector3(Dock.xMax + 0.42f, W * 0.18f + 0.10f, PropZ),
                Vector2.one * 0.10f, shipOrder + 1);
            // Only the chest and the lone barrel count here, not the chest's shadow or glow.
            Props += 2;
            // Leaves the order at PropOrder + 6 for glints, with gulls two above that.
            shipOrder += 3;

            // 8. Glinting reflections around the sunset: small bright flecks whose
            //    alpha pulses independently (seeded, so the layout is repeatable).
            var rng = new System.Random(31);
            // Each attempt draws two randoms before the dock test, and skipped attempts take no
            // further draws. So there are at most 12 glints, and how many are skipped shifts the
            // random values the gulls receive below.
            for (int i = 0; i < 12; i++)
            {
                float gx = sun.x + ((float)rng.NextDouble() - 0.5f) * 1.4f;
                // x spreads 0.7 either side of the sun. y spans from 0.72 below to 0.48 above the
                // sun, so glints cluster under it.
                float gy = sun.y + ((float)rng.NextDouble() - 0.6f) * 1.2f;
                if (Dock.Contains(new Vector2(gx, gy))) continue;
                var glint = Sprite("Glint", PirateArt.Glint, Color.white,
                    new Vector3(gx, gy, 0.007f),
                    Vector2.one * (0.030f + (float)rng.NextDouble() * 0.030f), shipOrder);
                glints.Add((glint, glint.transform.localPosition,
                    (float)rng.NextDouble() * 6.28f,
                    1.2f + (float)rng.NextDouble() * 1.6f));
            }

            // 9. Three gulls over the harbour water, circling on slow lazy loops.
            var gullAnchors = new[]
            {
                new Vector2(-rw - 0.55f, W * 0.75f),
                new Vector2(L + rw + 0.55f, W * 0.35f),
                new Vector2(L + rw + 0.70f, W * 0.95f),
            };
            // Loop radius is 0.18 to 0.28 units and angular speed is 0.25 to 0.40 radians per
            // second. All values come from the same seeded sequence as the glints.
            foreach (var g in gullAnchors)
            {
                var gull = Sprite("Gull", PirateArt.Gull, Color.white,
                    new Vector3(g.x, g.y, 0.006f),
                    new Vector2(0.09f, 0.045f), shipOrder + 2);
                gulls.Add((gull, g,
                    0.18f + (float)rng.NextDouble() * 0.10f,
                    (float)rng.NextDouble() * 6.28f,
                    0.25f + (float)rng.NextDouble() * 0.15f));
            }
        }

        /// <summary>
        /// Builds one quad covering rect at depth z. UVs run from 0 to tiles, so the texture is
        /// stretched across tiles.x by tiles.y repeats.
        /// </summary>
        void Quad(string name, Texture2D tex, Rect rect, Vector2 tiles, float z, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ren = go.AddComponent<MeshRenderer>();
            ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ren.receiveShadows = false;
            ren.sortingOrder = order;

            // Each quad gets its own material because mainTexture differs per quad.
            var material = new Material(Shader.Find("Sprites/Default"))
            {
                name = name,
                hideFlags = HideFlags.DontSave,
                mainTexture = tex
            };
            materials.Add(material);
            ren.sharedMaterial = material;

            // The vertices go bottom-left, top-left, top-right, bottom-right, and the two
            // triangles share the bottom-left to top-right diagonal.
            var mesh = new Mesh
            {
                name = name,
                hideFlags = HideFlags.DontSave,
                vertices = new[]
                {
                    new Vector3(rect.xMin, rect.yMin, z),
                    new Vector3(rect.xMin, rect.yMax, z),
                    new Vector3(rect.xMax, rect.yMax, z),
                    new Vector3(rect.xMax, rect.yMin, z)
                },
                uv = new[]
                {
                    new Vector2(0f, 0f),
                    new Vector2(0f, tiles.y),
                    new Vector2(tiles.x, tiles.y),
                    new Vector2(tiles.x, 0f)
                },
                colors = new[] { Color.white, Color.white, Color.white, Color.white },
                triangles = new[] { 0, 1, 2, 0, 2, 3 }
            };
            // Bounds are recomputed so the renderer culls against the quad's real extent.
            mesh.RecalculateBounds();
            meshes.Add(mesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
        }

        /// <summary>
        /// Creates the renderer as a child of this view through PlaceholderSprites. It applies size
        /// as local scale, which the sliced-sprite callers overwrite afterwards.
        /// </summary>
        SpriteRenderer Sprite(string name, Sprite sprite, Color color, Vector3 pos, Vector2 size, int order)
        {
            var ren = PlaceholderSprites.CreateRenderer(name, transform, sprite, color, order);
            ren.transform.localPosition = pos;
            ren.transform.localScale = new Vector3(size.x, size.y, 1f);
            ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ren.receiveShadows = false;
            return ren;
        }

        void Update()
        {
            // Ambient motion only, skipped when gameplay animations are turned off.
            if (!ElteRel.Progression.PlayerDataService.Data.gameplayAnimations) return;

            float now = Time.time;

            // Glint pulse: alpha wave only.
            foreach (var g in glints)
            {
                var ren = g.ren;
                if (!ren) continue;
                var col = ren.color;
                // Clamping to zero leaves a glint dark for half of each cycle, and squaring
                // sharpens the flash. For example, a sine of 0.5 gives an alpha of 0.225, with a
                // peak of 0.9.
                float wave = Mathf.Max(0f, Mathf.Sin(now * g.speed + g.phase));
                col.a = wave * wave * 0.9f;
                ren.color = col;
            }

            // Gulls: a slow lazy loop with a gentle wing beat.
            foreach (var gull in gulls)
            {
                var ren = gull.ren;
                if (!ren) continue;
                // The gull traces an ellipse whose vertical radius is 0.7 of its horizontal
                // radius. The rotation follows the loop angle with a 180 degree offset, so the
                // gull turns once per lap.
                float angle = now * gull.speed + gull.phase;
                ren.transform.localPosition = new Vector3(
                    gull.center.x + Mathf.Cos(angle) * gull.radius,
                    gull.center.y + Mathf.Sin(angle) * gull.radius * 0.7f,
                    ren.transform.localPosition.z);
                ren.transform.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg + 180f);
                // beat ranges from 0.5 to 1.0 at 7 radians per second. It squashes only the height
                // of the 0.09 by 0.045 size set in Build.
                float beat = 0.75f + 0.25f * Mathf.Sin(now * 7f + gull.phase);
                ren.transform.localScale = new Vector3(0.09f, 0.045f * beat, 1f);
            }

            // Palm sway: small rotation with a per-palm phase.
            foreach (var p in palms)
            {
                var t = p.t;
                if (!t) continue;
                // Sways up to 4 degrees either way at 0.6 radians per second.
                t.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(now * 0.6f + p.phase) * 4f);
            }

            // Ship bob: a small sine on position, no rotation.
            foreach (var b in bobbing)
            {
                var t = b.t;
                if (!t) continue;
                // The bob amplitude equals PropZ, 0.008 units on y, measured from the stored base
                // position.
                t.localPosition = b.basePos + new Vector3(0f, Mathf.Sin(now * 0.8f + b.phase) * PropZ, 0f);
            }
        }

        /// <summary>
        /// Only materials and meshes are freed here. The null checks skip assets that were already
        /// destroyed.
        /// </summary>
        void OnDestroy()
        {
            foreach (var m in materials)
                if (m) Destroy(m);
            foreach (var m in meshes)
                if (m) Destroy(m);
        }
    }
}
