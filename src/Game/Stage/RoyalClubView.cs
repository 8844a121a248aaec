/*
 * Builds the Royal Club backdrop around the pool table once, using the table size and rail width
 * from the game's settings, and afterwards only animates its glows. Create makes a child object,
 * stores the game manager and runs Build. Build lays out a textured carpet mesh and a set of
 * sprite renderers as children, in the table's local space, where the playing surface spans (0,0)
 * to (length, width) and the rails extend outward by the rail width. Build collects the glow
 * sprites in a list that Update pulses every frame. OnDestroy frees the carpet mesh and material
 * that Build created.
 */
using ElteRel.Core;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// The Royal Club's room: a textured carpet under the table, a bordered rug,
    /// crests above and below the long rails, a breathing chandelier glow, a dusk
    /// vignette, the table's shadow, wall panelling, glowing floor lamps,
    /// chesterfields and a cue rack.
    /// </summary>
    public sealed class RoyalClubView : MonoBehaviour
    {
        /// <summary>
        /// Depth of the carpet mesh; every other layer built below sits at a slightly smaller z,
        /// ending at PropZ for the furniture.
        /// </summary>
        private const float Below = 0.01f;
        private const float PropZ = 0.008f;
        // Sorting orders beneath the table's sprites.
        private const int GroundOrder = -40;
        private const int RugOrder = -39;
        private const int LightOrder = -38;
        private const int ShadowOrder = -37;
        private const int PropOrder = -37;

        // Glow sprites breathing gently.
        private readonly System.Collections.Generic.List<(SpriteRenderer glow, float baseAlpha, float phase)> lights
            = new();

        /// <summary>
        /// Create assigns this before Build runs, and Build reads the table size and rail width
        /// from its settings.
        /// </summary>
        private PoolGameManager game;
        /// <summary>
        /// Build creates this and groundMesh at runtime rather than loading them as assets, so
        /// OnDestroy has to destroy both; DontSave keeps them out of saved scenes.
        /// </summary>
        private Material groundMaterial;
        private Mesh groundMesh;

        /// <summary>
        /// Number of furniture props Build placed: chairs, rack and lamps, nine with this layout.
        /// Glows, walls and crests are not counted.
        /// </summary>
        public int Props { get; private set; }

        /// <summary>
        /// The host keeps its local transform under parent (SetParent with false), so the whole
        /// room lies in the parent's table space.
        /// </summary>
        public static Component Create(PoolGameManager game, Transform parent)
        {
            var host = new GameObject("RoyalClub");
            host.transform.SetParent(parent, false);
            var view = host.AddComponent<RoyalClubView>();
            view.game = game;
            // Build must run after game is set, because it reads game.Settings straight away.
            view.Build();
            return view;
        }

        private void Build()
        {
            PoolSettings settings = game.Settings;
            PoolTableConfig table = settings.table;
            float rail = settings.railWidth;
            float length = table.length;
            float width = table.width;
            // Table length 2, width 1 and rail 0.1 give mid (1, 0.5) and a footprint, rails
            // included, of 2.2 by 1.2 centred on mid.
            var mid = new Vector2(length, width) * 0.5f;
            Vector2 cloth = new Vector2(length, width) + Vector2.one * (2f * rail);

            // ===== the carpet under the table, textured
            GameObject carpet = new GameObject("RoyalCarpet");
            carpet.transform.SetParent(transform, false);
            MeshRenderer rug = carpet.AddComponent<MeshRenderer>();
            rug.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rug.receiveShadows = false;
            rug.sortingOrder = GroundOrder;
            groundMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                name = "RoyalCarpet",
                hideFlags = HideFlags.DontSave,
                mainTexture = RoyalArt.CarpetField
            };
            rug.sharedMaterial = groundMaterial;
            // Half-extents of the carpet quad: half the footprint plus 3.6 on each side. For the
            // 2.2 by 1.2 footprint that is 4.7 by 4.2, so the quad is 9.4 by 8.4.
            Vector2 grown = cloth * 0.5f + Vector2.one * 3.6f;
            groundMesh = new Mesh
            {
                name = "RoyalCarpet",
                hideFlags = HideFlags.DontSave
            };
            groundMesh.vertices = new[]
            {
                new Vector3(mid.x - grown.x, mid.y - grown.y, Below),
                new Vector3(mid.x - grown.x, mid.y + grown.y, Below),
                new Vector3(mid.x + grown.x, mid.y + grown.y, Below),
                new Vector3(mid.x + grown.x, mid.y - grown.y, Below)
            };
            // Each UV is the corner offset divided by 0.8, so one texture width covers 0.8 units;
            // with a repeating texture, the 9.4-unit example holds 11.75 repeats across.
            groundMesh.uv = new[]
            {
                new Vector2(-grown.x, -grown.y) / 0.8f,
                new Vector2(-grown.x, grown.y) / 0.8f,
                new Vector2(grown.x, grown.y) / 0.8f,
                new Vector2(grown.x, -grown.y) / 0.8f
            };
            // White vertex colours leave the texture untinted, because Sprites/Default multiplies
            // the texture by vertex colour.
            groundMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            groundMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            groundMesh.RecalculateBounds();
            carpet.AddComponent<MeshFilter>().sharedMesh = groundMesh;

            // ===== bordered rug under the table ===============================
            Vector2 border = cloth + new Vector2(0.30f, 0.50f);
            // With scale 0.5 and size border/0.5, the sliced sprite comes out exactly border in
            // world units (the footprint plus 0.3 by 0.5), and its nine-slice edges draw at half
            // thickness.
            var frame = Sprite("CarpetBorder", RoyalArt.CarpetBorder, Color.white,
                new Vector3(mid.x, mid.y, 0.0098f), Vector2.one, RugOrder);
            frame.drawMode = SpriteDrawMode.Sliced;
            frame.transform.localScale = Vector3.one * 0.5f;
            frame.size = border / 0.5f;

            // crests above and below the long rails
            Sprite("Crest", RoyalArt.Crest, Color.white,
                new Vector3(length * 0.5f, width + rail + 0.15f, 0.0096999995f),
                Vector2.one * 0.22f, LightOrder);
            // Mirrors the upper crest: the same 0.15 beyond the bottom rail's outer edge, which is
            // at y = -rail.
            Sprite("Crest", RoyalArt.Crest, Color.white,
                new Vector3(length * 0.5f, -rail - 0.15f, 0.0096999995f),
                Vector2.one * 0.22f, LightOrder);

            // ===== chandelier glow over the table + warm dusk perimeter =======
            lights.Add((Sprite("Chandelier", PlaceholderSprites.SoftDisc,
                new Color(1f, 0.82f, 0.55f, 0.24f), new Vector3(mid.x, mid.y, 0.0095f),
                new Vector2(cloth.x + 1.3f, cloth.y + 1f), LightOrder), 0.24f, 0f));
            SpriteRenderer dusk = Sprite("Dusk", CarpetArt.Vignette,
                new Color(0.75f, 0.75f, 0.75f, 1f), new Vector3(mid.x, mid.y, 0.0093f),
                Vector2.one, LightOrder);
            dusk.drawMode = SpriteDrawMode.Sliced;
            const float duskGrow = 3.35f;
            dusk.transform.localScale = new Vector3(duskGrow, duskGrow, 1f);
            // World size becomes cloth plus 0.6 plus 6.7, i.e. cloth plus 7.3. That is 0.05 per
            // side larger than the carpet quad (cloth plus 7.2), so the vignette reaches over the
            // carpet's edge. The large scale widens the sliced border's fade.
            dusk.size = (cloth + Vector2.one * (0.6f + 2f * duskGrow)) / duskGrow;
            SpriteRenderer tableShadow = Sprite("TableShadow", StageArt.TableShadow,
                Color.white, new Vector3(mid.x, mid.y - 0.03f, 0.0090999995f),
                Vector2.one, ShadowOrder);
            tableShadow.drawMode = SpriteDrawMode.Sliced;
            const float shadowGrow = 0.25f;
            tableShadow.transform.localScale = Vector3.one * shadowGrow;
            // World size is the footprint plus 0.34 (0.17 per side), and the shadow sits 0.03
            // lower than the table centre.
            tableShadow.size = (cloth + Vector2.one * 0.34f) / shadowGrow;

            // ===== wall panelling around the room =============================
            int order = ShadowOrder;
            // This local function captures order, so all four strips share ShadowOrder. Scale and
            // size are divided by thickness, so each strip runs from a to b in world units and is
            // thickness thick; Max keeps the flat axis at thickness instead of zero.
            void WallStrip(Vector2 a, Vector2 b, float thickness)
            {
                SpriteRenderer strip = Sprite("Panelling", RoyalArt.WallPanel,
                    Color.white, new Vector3((a.x + b.x) * 0.5f, (a.y + b.y) * 0.5f, 0.0085f),
                    Vector2.one, order);
                strip.drawMode = SpriteDrawMode.Tiled;
                strip.transform.localScale = Vector3.one * thickness;
                strip.size = new Vector2(Mathf.Max(Mathf.Abs(b.x - a.x), thickness),
                    Mathf.Max(Mathf.Abs(b.y - a.y), thickness)) / thickness;
            }
            float topY = width + rail;
            float sideX = -rail;
            // Inner edges of the wall ring: 0.46 above the top rail, 0.66 below the bottom rail
            // and 1.05 beyond each end rail.
            float pTop = topY + 0.46f, pBottom = sideX - 0.66f;
            float pLeft = -rail - 1.05f, pRight = length + rail + 1.05f;
            float wall = 0.34f;
            // Each strip is centred half a wall outside its edge, so its inner side lies on that
            // edge.
            WallStrip(new Vector2(pLeft, pTop + wall * 0.5f), new Vector2(pRight, pTop + wall * 0.5f), wall);
            WallStrip(new Vector2(pLeft, pBottom - wall * 0.5f), new Vector2(pRight, pBottom - wall * 0.5f), wall);
            WallStrip(new Vector2(pLeft - wall * 0.5f, pBottom), new Vector2(pLeft - wall * 0.5f, pTop), wall);
            WallStrip(new Vector2(pRight + wall * 0.5f, pBottom), new Vector2(pRight + wall * 0.5f, pTop), wall);
            // Props start one order above the walls, at -36, and keep counting up from there.
            order++;

            // ===== floor lamps at the room's corners ==========================
            var crowd = new System.Collections.Generic.List<(string, float, float, float, float)>();
            // Corner spots just outside the rails. Each spot gets a glow drawn 0.06 above it and a
            // lamp prop 0.06 below it.
            Vector2[] floorLampSpots =
            {
                new Vector2(-rail - 0.45f, topY + 0.12f),
                new Vector2(length + rail + 0.45f, topY + 0.12f),
                new Vector2(-rail - 0.45f, -rail - 0.2f),
                new Vector2(length + rail + 0.45f, -rail - 0.2f)
            };
            foreach (Vector2 glowSpot in floorLampSpots)
            {
                // The phase x*2.3 + y differs at every corner, so the four glows breathe out of
                // step. The base alpha equals the colour's 0.36, so Update pulses around the
                // colour set here.
                lights.Add((Sprite("LampGlow", PlaceholderSprites.SoftDisc,
                    new Color(1f, 0.72f, 0.38f, 0.36f), new Vector3(glowSpot.x, glowSpot.y + 0.06f, 0.0094f),
                    Vector2.one * 0.9f, LightOrder), 0.36f, glowSpot.x * 2.3f + glowSpot.y));
            }
            // Each entry holds kind, x, y, scale and z rotation in degrees. There are two slightly
            // tilted chairs along the bottom wall, one chair at each end wall turned nearly
            // sideways, and the cue rack 0.2 below the top rail's outer edge.
            crowd.Add(("chair", length * 0.12f, pBottom + 0.32f, 0.38f, 14f));
            crowd.Add(("chair", length * 0.88f, pBottom + 0.32f, 0.38f, -14f));
            crowd.Add(("chair", pLeft + 0.42f, width * 0.3f, 0.38f, -78f));
            crowd.Add(("chair", pRight - 0.42f, width * 0.7f, 0.38f, 98f));
            crowd.Add(("rack", length * 0.5f, topY - 0.2f, 0.8f, 0f));
            foreach (Vector2 lampSpot in floorLampSpots)
            {
                crowd.Add(("lamp", lampSpot.x, lampSpot.y - 0.06f, 0.26f, 0f));
            }
            // Sorted by y, highest first, so props higher up get lower sorting orders and props
            // nearer the bottom draw over them.
            crowd.Sort((a, b) => b.Item3.CompareTo(a.Item3));
            foreach ((string kind, float placeX, float placeY, float size, float lean) in crowd)
            {
                // Any kind other than chair or rack, which here means lamp, falls through to the
                // lamp art.
                Sprite art = kind switch
                {
                    "chair" => RoyalArt.Chesterfield,
                    "rack" => DesertArt.CueRack,
                    _ => RoyalArt.Lamp
                };
                SpriteRenderer prop = Sprite(kind, art, Color.white,
                    new Vector3(placeX, placeY, PropZ), Vector2.one * size, order++);
                // A zero lean leaves the prop's rotation untouched.
                if (lean != 0f)
                {
                    prop.transform.localRotation = Quaternion.Euler(0f, 0f, lean);
                }
                Props++;
            }
        }

        /// <summary>
        /// Shared helper for every sprite: size becomes the local scale. The sliced and tiled
        /// callers then overwrite that scale after setting drawMode.
        /// </summary>
        private SpriteRenderer Sprite(string name, Sprite sprite, Color color,
            Vector3 pos, Vector2 size, int order)
        {
            SpriteRenderer renderer = PlaceholderSprites.CreateRenderer(name, transform,
                sprite, color, order);
            renderer.transform.localPosition = pos;
            renderer.transform.localScale = new Vector3(size.x, size.y, 1f);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        private void Update()
        {
            // With animations off, the whole loop is skipped, so each glow keeps the alpha it last
            // had (the colour's own alpha if the setting was off from the start).
            if (!ElteRel.Progression.PlayerDataService.Data.gameplayAnimations)
            {
                return; // static mode: no breathing lights
            }
            float t = Time.time;
            foreach ((SpriteRenderer glow, float baseAlpha, float phase) in lights)
            {
                // Skips glows destroyed elsewhere, which Unity's overloaded bool test reports as
                // false.
                if (!glow)
                {
                    continue;
                }
                Color c = glow.color;
                // Alpha swings between 0.92 and 1.0 of baseAlpha, with a period of 2π/1.3, about
                // 4.8 seconds. The chandelier's 0.24 therefore moves between about 0.221 and 0.24.
                c.a = baseAlpha * (0.96f + 0.04f * Mathf.Sin(t * 1.3f + phase));
                glow.color = c;
            }
        }

        /// <summary>
        /// The runtime-made mesh and material are not freed along with the GameObject, so they are
        /// destroyed here; the checks cover a view destroyed before Build assigned them.
        /// </summary>
        private void OnDestroy()
        {
            if (groundMaterial)
            {
                Destroy(groundMaterial);
            }
            if (groundMesh)
            {
                Destroy(groundMesh);
            }
        }
    }
}
