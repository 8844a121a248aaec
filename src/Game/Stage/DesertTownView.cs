/*
 * Builds and animates a desert-saloon backdrop around a pool table, plus a dust hazard effect.
 * DesertTownView.Create makes a child object, and Build reads the table length, width and rail
 * width from the game's settings once. From those it lays out a floor quad, sliced and tiled
 * sprites, lights, walls, props and dust motes as children. Its Update then flickers the recorded
 * lights and drifts the motes, and OnDestroy frees the floor's own mesh and material. DesertDust
 * sits on the game's object, maps a hazard level to a strength of 1 to 3, and each frame spawns
 * and ages short-lived puffs; from strength 2 it adds a spinning dust devil and a timed
 * tumbleweed.
 */
using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game.Abilities;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game.Stage
{
    /// <summary>
    /// The Desert Town's big room: a warm floorboard floor a little larger than the table,
    /// a carpet border, wall panels, lantern glows around the rail frame, a few saloon
    /// props in the margin (posts, cue rack, armchairs, lanterns), drifting dust motes,
    /// and a slowly flickering warm light pool. Pure visual - the active table does the
    /// ball work.
    /// </summary>
    public sealed class DesertTownView : MonoBehaviour
    {
        /// <summary>
        /// Set by Create before Build runs; Build reads the table and rail sizes from its Settings.
        /// </summary>
        private PoolGameManager game;
        /// <summary>
        /// Created in Build with DontSave and owned by this view; OnDestroy destroys it together
        /// with groundMesh.
        /// </summary>
        private Material groundMaterial;
        private Mesh groundMesh;

        /// <summary>Props already built.</summary>
        public int Props { get; private set; }

        /// <summary>Parent only - this view sizes itself from settings.</summary>
        public static Component Create(PoolGameManager game, Transform parent)
        {
            var root = new GameObject("GunslingerHall");
            // Parented without keeping world position, so every local position below is in the
            // parent's space, where the layout treats the playing area as running from 0 to length
            // in x and 0 to width in y.
            root.transform.SetParent(parent, false);
            var view = root.AddComponent<DesertTownView>();
            view.game = game;
            // Build runs once here, after game is assigned, because it reads game.Settings.
            view.Build();
            return view;
        }

        private void Build()
        {
            var settings = game.Settings;
            var t = settings.table;
            var railWidth = settings.railWidth;
            // Middle of the playing area; with length 2.54 and width 1.27 it is (1.27, 0.635).
            var center = new Vector2(t.length, t.width) * 0.5f;
            // Full extent of table plus both rails on each axis: with the example and railWidth
            // 0.1 it is (2.74, 1.47). Later sizes add margins to it.
            var roomHalf = new Vector2(t.length, t.width) + Vector2.one * (2f * railWidth);
            const float below = 0.010f; // floor depth, behind everything else
            // Depth for walls, props and motes, which sit at or within a millisecond-sized offset
            // of this value.
            const float propZ = 0.008f;

            // 1. Floorboards: a warm slab a little wider than the room, hugging every table edge.
            var groundGo = new GameObject("HallFloor");
            groundGo.transform.SetParent(transform, false);
            var gr = groundGo.AddComponent<MeshRenderer>();
            gr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            gr.receiveShadows = false;
            gr.sortingOrder = GroundOrder;
            // A per-view material instance, marked DontSave so it is not saved with the scene, and
            // freed in OnDestroy.
            groundMaterial = new Material(Shader.Find("Sprites/Default")) { name = "HallFloor", hideFlags = HideFlags.DontSave };
            groundMaterial.mainTexture = DesertArt.Floorboards;
            gr.sharedMaterial = groundMaterial;
            // Half-extents of the floor: half the room plus 3.6, so the example gives (4.97,
            // 4.335).
            var pad = roomHalf * 0.5f + Vector2.one * 3.6f;
            var m = new Mesh { name = "HallFloor", hideFlags = HideFlags.DontSave };
            groundMesh = m;
            // Corners in the order bottom-left, top-left, top-right, bottom-right around the
            // center.
            var g = new[] { center + new Vector2(-pad.x, -pad.y), center + new Vector2(-pad.x, pad.y), center + new Vector2(pad.x, pad.y), center + new Vector2(pad.x, -pad.y) };
            var verts = new Vector3[4];
            var uvs = new Vector2[4];
            for (var i = 0; i < 4; i++)
            {
                verts[i] = new Vector3(g[i].x, g[i].y, below);
                // UVs come from position, so the texture coordinate rises by one every 1.2 units
                // whatever the floor size, and the boards stay fixed to world space.
                uvs[i] = g[i] / 1.2f;
            }
            m.vertices = verts;
            m.uv = uvs;
            // White vertex colours, so the sprite shader's vertex tint leaves the texture
            // unchanged.
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Two triangles, 0-1-2 and 0-2-3, cover the quad with the corner order above.
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            // Bounds must match the new vertices so the renderer is culled by the quad's real
            // extent.
            m.RecalculateBounds();
            groundGo.AddComponent<MeshFilter>().sharedMesh = m;

            // 2. Carpet: a sliced border around the table.
            var rug = Sprite("CarpetBorder", DesertArt.Rug, Color.white, new Vector3(center.x, center.y, below - 0.0002f), Vector2.one, RugOrder);
            rug.drawMode = SpriteDrawMode.Sliced;
            // A sliced sprite draws its border at the transform's scale, so a 0.5 scale with size
            // divided by 0.5 gives half-size borders. The rug still covers roomHalf plus (0.56,
            // 0.42) in world units, (3.30, 1.89) in the example.
            rug.transform.localScale = Vector3.one * 0.5f;
            rug.size = (roomHalf + new Vector2(0.56f, 0.42f)) / 0.5f;

            // 3. The light: a warm pool over the table, breathing slowly.
            lights.Add((Sprite("TableLamp", PlaceholderSprites.SoftDisc, new Color(1f, 0.74f, 0.42f, 0.30f), new Vector3(center.x, center.y, below - 0.0005f), new Vector2(roomHalf.x + 1.4f, roomHalf.y + 1.1f), LightOrder), 0.30f, 0f));

            // 4. Lantern glows around the rail frame: two along each long side, one at each end.
            var frameL = t.length;
            // Top outer edge of the rail; frameR is the bottom outer edge, with the table's width
            // between them.
            var frameW = t.width + railWidth;
            var frameR = -railWidth;
            // outY and outY2 mark the room's top and bottom walls, 0.46 above and 0.66 below the
            // rails; outX and outX2 are the side walls 1.05 beyond the end rails.
            var outY = frameW + 0.46f;
            var outY2 = frameR - 0.66f;
            var outX = -railWidth - 1.05f;
            var outX2 = frameL + railWidth + 1.05f;
            // Six lanterns: at 22% and 78% of the length on both long sides, nudged 0.08 toward
            // the table, and one at the middle of each short end.
            var lanterns = new[]
            {
                new Vector2(frameL * 0.22f, outY - 0.08f), new Vector2(frameL * 0.78f, outY - 0.08f),
                new Vector2(frameL * 0.22f, outY2 + 0.08f), new Vector2(frameL * 0.78f, outY2 + 0.08f),
                new Vector2(outX + 0.08f, t.width * 0.5f), new Vector2(outX2 - 0.08f, t.width * 0.5f),
            };
            foreach (var lp in lanterns)
            {
                // Each glow stores its alpha as the flicker base and a phase of x*3.1+y, so the
                // lanterns flicker out of step; Update reads this list.
                lights.Add((Sprite("LanternGlow", PlaceholderSprites.SoftDisc, new Color(1f, 0.60f, 0.24f, 0.42f), new Vector3(lp.x, lp.y, below - 0.0006f), Vector2.one * 1.2f, LightOrder), 0.42f, lp.x * 3.1f + lp.y));
            }

            // 5. The room's own dusk: a vignette that settles in around the table.
            var dusk = Sprite("Dusk", CarpetArt.Vignette, new Color(0.70f, 0.70f, 0.70f, 1f), new Vector3(center.x, center.y, below - 0.0007f), Vector2.one, LightOrder);
            dusk.drawMode = SpriteDrawMode.Sliced;
            var duskRep = 3.35f;
            dusk.transform.localScale = new Vector3(duskRep, duskRep, 1f);
            // Scaled by 3.35, the vignette's world extent is roomHalf plus 0.6 plus twice the
            // scale: the example gives 2.74+7.3 = 10.04 by 8.77.
            dusk.size = (roomHalf + Vector2.one * (0.6f + 2f * duskRep)) / duskRep;

            // The table's shadow on the boards.
            var tableShadow = Sprite("TableShadow", StageArt.TableShadow, Color.white, new Vector3(center.x, center.y - 0.03f, below - 0.0009f), Vector2.one, -37);
            tableShadow.drawMode = SpriteDrawMode.Sliced;
            var shadowRep = 0.25f;
            tableShadow.transform.localScale = Vector3.one * shadowRep;
            // Same pattern at a quarter-scale border: the shadow covers roomHalf plus 0.34,
            // shifted 0.03 down.
            tableShadow.size = (roomHalf + Vector2.one * 0.34f) / shadowRep;

            // Crests at the middle of the long rims.
            Sprite("Crest", DesertArt.Crest, Color.white, new Vector3(t.length * 0.5f, railWidth + t.width + 0.135f, below - 0.0003f), Vector2.one * 0.24f, LightOrder);
            // The two crests sit 0.135 outside the top and bottom rails at mid-length, on the
            // lights' sorting order.
            Sprite("Crest", DesertArt.Crest, Color.white, new Vector3(t.length * 0.5f, -railWidth - 0.135f, below - 0.0003f), Vector2.one * 0.24f, LightOrder);

            // The local function captures this variable, so walls use its value at call time and
            // the props continue counting from it.
            int order = PropOrder;
            void WallStrip(Vector2 from, Vector2 to, float thickness)
            {
                var wall = Sprite("Wall", DesertArt.WallPanel, Color.white, new Vector3((from.x + to.x) * 0.5f, (from.y + to.y) * 0.5f, propZ + 0.0005f), Vector2.one, order);
                wall.drawMode = SpriteDrawMode.Tiled;
                wall.transform.localScale = Vector3.one * thickness;
                // Each axis is at least one thickness long, measured in tiles of that thickness:
                // with the example, the top wall spans outX2-outX = 4.84 and gets a size of about
                // (14.24, 1).
                wall.size = new Vector2(Mathf.Max(Mathf.Abs(to.x - from.x), thickness), Mathf.Max(Mathf.Abs(to.y - from.y), thickness)) / thickness;
            }

            const float wallT = 0.34f;
            // Top and bottom strips sit half a thickness beyond outY and outY2 so their inner
            // edges lie on those lines; the side strips run from outY2 to outY just outside outX
            // and outX2.
            WallStrip(new Vector2(outX, outY + wallT * 0.5f), new Vector2(outX2, outY + wallT * 0.5f), wallT);
            WallStrip(new Vector2(outX, outY2 - wallT * 0.5f), new Vector2(outX2, outY2 - wallT * 0.5f), wallT);
            WallStrip(new Vector2(outX - wallT * 0.5f, outY2), new Vector2(outX - wallT * 0.5f, outY), wallT);
            WallStrip(new Vector2(outX2 + wallT * 0.5f, outY2), new Vector2(outX2 + wallT * 0.5f, outY), wallT);
            // Walls share one order; advancing it once puts every prop above them.
            order++;

            // 6. Saloon props in the margin, far corners and far rail, places far from the felt.
            var props = new List<(string name, float x, float y, float size, float rot)>
            {
                ("post", outX + 0.12f, outY - 0.1f, 0.9f, 0f),
                ("post", outX2 - 0.12f, outY - 0.1f, 0.9f, 0f),
                ("post", outX + 0.12f, outY2 + 0.02f, 0.9f, 0f),
                ("post", outX2 - 0.12f, outY2 + 0.02f, 0.9f, 0f),
                ("chair", frameL * 0.10f, outY2 + 0.30f, 0.36f, 18f),
                ("chair", frameL * 0.90f, outY2 + 0.30f, 0.36f, -18f),
                ("chair", outX + 0.4f, t.width * 0.22f, 0.36f, -80f),
                ("chair", outX2 - 0.4f, t.width * 0.78f, 0.36f, 100f),
                ("rack", frameL * 0.5f, outY - 0.2f, 0.8f, 0f),
            };
            foreach (var lp in lanterns)
            {
                // Lantern bodies sit 0.1 below their glows.
                props.Add(("lantern", lp.x, lp.y - 0.1f, 0.2f, 0f));
            }
            props.Sort((a, b) => b.y.CompareTo(a.y)); // farther (higher on screen) drawn first

            foreach (var prop in props)
            {
                // Lantern entries, the only other name, take the default arm.
                var sprite = prop.name switch
                {
                    "post" => DesertArt.Post,
                    "rack" => DesertArt.CueRack,
                    "chair" => DesertArt.Armchair,
                    _ => DesertArt.Lantern,
                };
                // Orders are handed out in the sorted sequence, so the 15 props take PropOrder+1
                // upward and order ends at PropOrder+16.
                var go = Sprite(prop.name, sprite, Color.white, new Vector3(prop.x, prop.y, propZ), Vector2.one * prop.size, order++);
                // Posts, the rack and lanterns have zero rotation and keep the identity.
                if (prop.rot != 0f)
                {
                    go.transform.localRotation = Quaternion.Euler(0f, 0f, prop.rot);
                }
                // Ends at 15 after one Build.
                Props++;
            }

            // 7. Dust motes drifting slowly, in two bands beyond the long rails.
            var rng = new System.Random(11);
            // The fixed seed gives the same mote layout on every build. Each mote draws five
            // numbers in a fixed order, so reordering the draws changes every later mote.
            for (var i = 0; i < 26; i++)
            {
                var u = (float)rng.NextDouble();
                // Even indices fall in a band 0.04 to 0.54 above the top rail and odd ones 0.05 to
                // 0.55 below the bottom rail, 13 each; x reaches 0.6 beyond either end rail.
                Vector2 o = i % 2 == 0
                    ? new Vector2(Mathf.Lerp(-railWidth - 0.6f, frameL + railWidth + 0.6f, u), frameW + 0.04f + (float)rng.NextDouble() * 0.5f)
                    : new Vector2(Mathf.Lerp(-railWidth - 0.6f, frameL + railWidth + 0.6f, u), frameR - 0.05f - (float)rng.NextDouble() * 0.5f);
                // Size runs from 0.012 to 0.026; order+1 is PropOrder+17, above every prop.
                var go = Sprite("Mote", PlaceholderSprites.SoftDisc, new Color(1f, 0.85f, 0.55f, 0.5f), new Vector3(o.x, o.y, propZ - 0.001f), Vector2.one * (0.012f + (float)rng.NextDouble() * 0.014f), order + 1);
                // Update offsets from the stored base position; phase covers about one turn (0 to
                // 6.28) and rate (0.4 to 1.0) scales both drift and twinkle.
                motes.Add((go, go.transform.localPosition, (float)rng.NextDouble() * 6.28f, 0.4f + (float)rng.NextDouble() * 0.6f));
            }
        }

        /// <summary>
        /// Makes a child renderer through PlaceholderSprites, sets its local position and a scale
        /// from size with z at 1, and turns shadows off. Callers using Sliced or Tiled modes
        /// overwrite that scale afterwards.
        /// </summary>
        private SpriteRenderer Sprite(string name, Sprite sprite, Color color, Vector3 pos, Vector2 size, int order)
        {
            var go = PlaceholderSprites.CreateRenderer(name, transform, sprite, color, order);
            go.transform.localPosition = pos;
            go.transform.localScale = new Vector3(size.x, size.y, 1f);
            go.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.receiveShadows = false;
            return go;
        }

        private void Update()
        {
            // With animations off, lights and motes keep the alpha and position they last had.
            if (!ElteRel.Progression.PlayerDataService.Data.gameplayAnimations)
            {
                return;
            }
            var t = Time.time;
            // The multiplier is 0.94 plus 0.06 times a product of two sines in [-1, 1], so it
            // stays between 0.88 and 1.0: the lamp's 0.30 varies from 0.264 to 0.30.
            foreach (var (lite, baseA, phase) in lights)
            {
                // Unity's null check also catches renderers destroyed elsewhere, which are
                // skipped.
                if (lite == null)
                {
                    continue;
                }
                var c = lite.color;
                c.a = baseA * (0.94f + 0.06f * Mathf.Sin(t * 2.3f + phase) * Mathf.Sin(t * 3.7f + phase * 1.7f));
                lite.color = c;
            }
            foreach (var (go, basePos, phase, rate) in motes)
            {
                if (go == null)
                {
                    continue;
                }
                // Sways ±0.06 sideways; vertically Repeat climbs from -0.12 to 0.13 around the
                // base and then jumps back, so each mote rises slowly and restarts.
                go.transform.localPosition = basePos + new Vector3(Mathf.Sin(t * 0.20f * rate + phase) * 0.06f, Mathf.Repeat(t * 0.025f * rate + phase, 0.25f) - 0.12f, 0f);
                var c = go.color;
                // Alpha cycles between 0.2 and 0.55, replacing the 0.5 set at creation.
                c.a = 0.2f + 0.35f * (0.5f + 0.5f * Mathf.Sin(t * rate + phase));
                go.color = c;
            }
        }

        /// <summary>
        /// Only the mesh and material made with new need explicit destruction here.
        /// </summary>
        private void OnDestroy()
        {
            if (groundMaterial != null)
            {
                Destroy(groundMaterial);
            }
            if (groundMesh != null)
            {
                Destroy(groundMesh);
            }
        }

        /// <summary>
        /// Renderer, base alpha and flicker phase for each glow, filled in Build.
        /// </summary>
        private readonly List<(SpriteRenderer lite, float baseA, float phase)> lights = new List<(SpriteRenderer, float, float)>();
        /// <summary>
        /// Renderer, base local position, phase and rate for each mote, filled in Build.
        /// </summary>
        private readonly List<(SpriteRenderer go, Vector3 basePos, float phase, float rate)> motes = new List<(SpriteRenderer, Vector3, float, float)>();

        // Sort orders, back to front.
        private const int GroundOrder = -40;
        private const int RugOrder = -39;
        private const int LightOrder = -38;
        /// <summary>
        /// ShadowOrder and PropOrder share -37; the table shadow is built with the literal -37 and
        /// walls take PropOrder.
        /// </summary>
        private const int ShadowOrder = -37;
        private const int PropOrder = -37;
    }

    /// <summary>Dust puffs drifting past the rails and, at higher strength, a dust devil and a tumbleweed.</summary>
    public sealed class DesertDust : MonoBehaviour
    {
        public PoolGameManager game;
        /// <summary>
        /// Each puff holds its renderer, spawn time, lifetime in seconds, velocity per second and
        /// base size.
        /// </summary>
        private readonly List<(SpriteRenderer r, float t0, float life, Vector3 vel, float size)> puffs = new List<(SpriteRenderer, float, float, Vector3, float)>();
        private SpriteRenderer devil;
        private SpriteRenderer weed;
        /// <summary>
        /// Negative means no crossing is running; 0 to 1 is progress through one.
        /// </summary>
        private float weedT = -1f;
        private float weedDir = 1f;
        private float nextPuff;
        /// <summary>
        /// Earliest start of the next tumbleweed; nextPuff starts at 0, so the first puff comes on
        /// the first active frame.
        /// </summary>
        private float nextWeed;
        private float weedY;

        /// <summary>
        /// Holds the strength from Strength, not the raw hazard level.
        /// </summary>
        public int Level { get; private set; }
        /// <summary>
        /// Counts the weed even while it is disabled between crossings, since only ClearAll nulls
        /// it.
        /// </summary>
        public int Active => puffs.Count + (devil != null ? 1 : 0) + (weed != null ? 1 : 0);

        /// <summary>
        /// Integer division halves the level, rounding up, then clamps: levels 1-2 give 1, 3-4 give
        /// 2, 5 and above give 3, and zero or below give 1.
        /// </summary>
        public static int Strength(int level) => Mathf.Clamp((level + 1) / 2, 1, 3);

        /// <summary><paramref name="level"/> is the hazard level (>= 1).</summary>
        public static DesertDust Attach(PoolGameManager game, int level)
        {
            // Added to the game's own object, so every sprite this makes is a child of that
            // object's transform.
            var view = game.gameObject.AddComponent<DesertDust>();
            view.game = game;
            view.Level = Strength(level);
            view.nextWeed = Time.time + 4f;
            return view;
        }

        private void Update()
        {
            if (!game || !game.IsInitialized || !game.Settings)
            {
                return;
            }
            if (!ElteRel.Progression.PlayerDataService.Data.gameplayAnimations)
            {
                // Turning animations off destroys every puff, the devil and the weed each frame;
                // they come back when it is on again, and nextWeed keeps its old time.
                ClearAll();
                return;
            }
            var t = game.Settings.table;
            var railWidth = game.Settings.railWidth;

            // Puffs (all sizes).
            var interval = Level >= 2 ? 1.1f : 2.6f;
            // From strength 2 a puff spawns about every 1.1 s instead of 2.6 s, each gap jittered
            // by 0.7 to 1.3, and no more than MaxPuffs live at once.
            if (Time.time >= nextPuff && puffs.Count < MaxPuffs)
            {
                nextPuff = Time.time + interval * UnityEngine.Random.Range(0.7f, 1.3f);
                // Lane 0.08 to 0.35 beyond either the top or the bottom rail.
                var yHome = UnityEngine.Random.value < 0.5f
                    ? t.width + railWidth + UnityEngine.Random.Range(0.08f, 0.35f)
                    : -railWidth - UnityEngine.Random.Range(0.08f, 0.35f);
                var dir = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                // Starts fully transparent; the loop below sets its real colour on this same
                // frame.
                var go = PlaceholderSprites.CreateRenderer("DesertPuff", transform, SandArt.Billow, new Color(1f, 1f, 1f, 0f), Order);
                // Spawns 0.3 beyond the end rail it moves away from.
                go.transform.localPosition = new Vector3(dir > 0f ? -railWidth - 0.3f : t.length + railWidth + 0.3f, yHome, 0.006f);
                // A 3-5 s life at 0.25-0.45 units per second means a puff travels 0.75 to 2.25
                // units before removal.
                puffs.Add((
                    go,
                    Time.time,
                    UnityEngine.Random.Range(3f, 5f),
                    new Vector3(dir * UnityEngine.Random.Range(0.25f, 0.45f), UnityEngine.Random.Range(-0.02f, 0.02f), 0f),
                    UnityEngine.Random.Range(0.18f, 0.32f) * (Level >= 2 ? 1.3f : 1f)));
            }
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (var i = puffs.Count - 1; i >= 0; i--)
            {
                var (r, t0, life, vel, size) = puffs[i];
                // Normalised age: 0 at spawn, 1 at the end of its life.
                var k = (Time.time - t0) / life;
                if (r == null || k >= 1f)
                {
                    if (r != null)
                    {
                        UnityEngine.Object.Destroy(r.gameObject);
                    }
                    puffs.RemoveAt(i);
                    continue;
                }
                r.transform.localPosition += vel * Time.deltaTime;
                // Grows from 0.7 to 1.3 times its base size, drawn 1.4 times wider than tall, and
                // its alpha follows sin(kπ). For size 0.25 at k = 0.5 the scale is (0.35, 0.25)
                // and alpha peaks at 0.45.
                var s = size * (0.7f + 0.6f * k);
                r.transform.localScale = new Vector3(s * 1.4f, s, 1f);
                r.color = new Color(1f, 0.95f, 0.85f, 0.45f * Mathf.Sin(k * Mathf.PI));
            }

            // At strength 1 the devil and tumbleweed are never created.
            if (Level >= 2)
            {
                UpdateDevilAndWeed(t, railWidth);
            }
        }

        private void UpdateDevilAndWeed(PoolTableConfig t, float railWidth)
        {
            // Dust devil in the corner, always there.
            if (devil == null)
            {
                // Created once and kept until ClearAll.
                devil = PlaceholderSprites.CreateRenderer("DustDevil", transform, SandArt.Billow, new Color(1f, 0.92f, 0.78f, 0.35f), Order);
            }
            var a = Time.time * 0.35f;
            // Wanders near the bottom-left corner outside the rails, with x and y on rates 0.35
            // and 0.455, while spinning 160 degrees per second.
            devil.transform.localPosition = new Vector3(-railWidth - 0.55f + Mathf.Cos(a) * 0.12f, -railWidth - 0.45f + Mathf.Sin(a * 1.3f) * 0.1f, 0.006f);
            devil.transform.localRotation = Quaternion.Euler(0f, 0f, Time.time * 160f);
            // Width pulses between 0.26 and 0.38, with height 1.6 times that.
            var pulse = 0.32f + 0.06f * Mathf.Sin(Time.time * 2.1f);
            devil.transform.localScale = new Vector3(pulse, pulse * 1.6f, 1f);

            // Tumbleweed: rolls along one of the long sides, just beyond the rail.
            if (weedT < 0f && Time.time >= nextWeed)
            {
                weedT = 0f;
                weedDir = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                // Lane 0.22 above the top rail or 0.28 below the bottom rail.
                weedY = UnityEngine.Random.value < 0.5f ? t.width + railWidth + 0.22f : -railWidth - 0.28f;
                if (weed == null)
                {
                    // Order -7 puts it above the puffs' -8; the renderer is reused across
                    // crossings.
                    weed = PlaceholderSprites.CreateRenderer("Tumbleweed", transform, DesertArt.Tumbleweed, Color.white, -7);
                }
                weed.enabled = true;
            }
            if (weedT >= 0f && weed != null)
            {
                // Progress rises by deltaTime/6, so a crossing lasts about six seconds, from 0.8
                // beyond one end rail to 0.8 beyond the other.
                weedT += Time.deltaTime / 6f;
                var x = Mathf.Lerp(-railWidth - 0.8f, t.length + railWidth + 0.8f, weedDir > 0f ? weedT : 1f - weedT);
                // |sin| gives about seven hops of up to 0.06 over a crossing.
                var hop = Mathf.Abs(Mathf.Sin(weedT * 22f)) * 0.06f;
                weed.transform.localPosition = new Vector3(x, weedY + hop, 0.005f);
                // Turns 2200 degrees over a crossing, about six turns, with negative z rotation
                // when rolling right.
                weed.transform.localRotation = Quaternion.Euler(0f, 0f, -weedDir * weedT * 2200f);
                weed.transform.localScale = Vector3.one * 0.2f;
                if (weedT >= 1f)
                {
                    weedT = -1f;
                    weed.enabled = false;
                    // Next crossing starts 7-16 s later at strength 3, or 10-16 s at strength 2.
                    nextWeed = Time.time + UnityEngine.Random.Range(Level >= 3 ? 7f : 10f, 16f);
                }
            }
        }

        private void ClearAll()
        {
            foreach (var (r, _, _, _, _) in puffs)
            {
                if (r != null)
                {
                    UnityEngine.Object.Destroy(r.gameObject);
                }
            }
            puffs.Clear();
            if (devil != null)
            {
                UnityEngine.Object.Destroy(devil.gameObject);
            }
            if (weed != null)
            {
                UnityEngine.Object.Destroy(weed.gameObject);
            }
            // Nulls both so the next active frame recreates them from scratch.
            devil = weed = null;
            // A new crossing then waits for nextWeed.
            weedT = -1f;
        }

        /// <summary>
        /// The sprites are children of the game object, not of this component, so they must be
        /// destroyed here.
        /// </summary>
        private void OnDestroy() => ClearAll();

        private const int Order = -8;
        private const int MaxPuffs = 6;
        public const string HazardId = "desert_dust";
    }
}
