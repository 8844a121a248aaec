using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Physics;
using ElteRel.Progression;
using ElteRel.Game.Stage;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElteRel.Game
{
    /// <summary>
    /// Builds the visible table on top of the simulated one:
    /// felt, head string, spots, pocket marks, and the wooden rails.
    ///
    /// All parts are generated from PoolSettings (sizes) with placeholder sprites;
    /// you can assign your own sprites on the components (clothSprite / railSprite /
    /// pocketSprite), which then replace those generated ones.
    ///
    /// Depth layers (smaller = behind):
    ///   -10 rails quad, -9 felt quad, -8 head string / spots, -7 pocket disks.
    /// The rails quad covers felt + rails as one render: where alpha is 0 the felt
    /// shows through (playing surface and pockets), anywhere else it's wood.
    /// </summary>
    public class TableView : MonoBehaviour
    {
        [Tooltip("Optional: felt texture (tiled once over the playing surface, tinted with clothColor).")]
        public Sprite clothSprite;
        [Tooltip("Optional: replaces the generated rail texture (stretched over surface + rails). Its alpha must be 0 over the playing surface and pockets.")]
        public Sprite railSprite;
        [Tooltip("Optional: replaces the plain pocket circle.")]
        public Sprite pocketSprite;

        public const int RailOrder = -10;
        public const int ClothOrder = -9;
        public const int MarkingOrder = -8;
        public const int PocketOrder = -7;

        /// <summary>
        /// Tiny heights above the felt (0.2 mm, 0.3 mm) also layer markings under pockets by depth,
        /// on top of the sorting orders.
        /// </summary>
        private const float MarkingLift = 0.0002f;
        private const float PocketLift = 0.0003f;

        private PoolSettings builtSettings;
        private IReadOnlyList<PocketInfo> builtPockets;
        private PoolGameManager game;

        public ClothDefinition Cloth { get; private set; }
        public TableTheme Theme { get; private set; }
        public TableDefinition Table { get; private set; }
        public MeshRenderer ClothRenderer { get; private set; }

        private void LateUpdate()
        {
            // Rebuild when the equipped cloth or table changes mid-session (match reset /
            // shop purchase while this view instance is reused); the equality check is
            // string compares, cheap per frame.
            if (builtPockets == null || clothSprite
                || (ResolveCloth()?.id == Cloth?.id && ResolveTable()?.id == Table?.id)) return;
            // Falls back to the inputs of the last Build when the game can't supply them.
            var settings = game && game.Settings ? game.Settings : builtSettings;
            var pockets = game && game.PhysicsWorld != null ? game.PhysicsWorld.Pockets : builtPockets;
            if (settings && pockets != null) Build(settings, pockets);
        }

        // The equipped cloth; null outside play mode. A table theme's own cloth wins;
        // otherwise the practice locker supplies it in that one mode and the shop in all others.
        private ClothDefinition ResolveCloth()
        {
            if (!Application.isPlaying) return null;
            if (!game) game = GetComponentInParent<PoolGameManager>();
            var theme = TableThemes.For(game);
            if (theme?.cloth != null) return theme.cloth;
            // Without a game the shop's cloth is used.
            return !game || game.Mode != GameMode.Practice
                ? Shop.EquippedCloth()
                : PracticeLocker.Cloth();
        }

        // The equipped table; null outside play mode or when a table theme is active.
        private TableDefinition ResolveTable()
        {
            if (!Application.isPlaying) return null;
            if (!game) game = GetComponentInParent<PoolGameManager>();
            // A theme supplies its own frame, so no table definition is returned and Build takes
            // the frame from Theme.
            if (TableThemes.For(game) != null) return null;
            return !game || game.Mode != GameMode.Practice
                ? Shop.EquippedTable()
                : PracticeLocker.Table();
        }

        /// <summary>
        /// Rebuilds the table parts. Requires the settings and the collider-derived pockets.
        /// Can be called more than once (e.g. after changing the table geometry).
        /// </summary>
        public void Build(PoolSettings settings, IReadOnlyList<PocketInfo> pockets)
        {
            // Clearing first keeps repeated builds from stacking duplicate parts and materials.
            Clear();
            builtSettings = settings;
            builtPockets = pockets;
            var table = settings.table;
            float railWidth = settings.railWidth;
            Cloth = ResolveCloth();
            Theme = Application.isPlaying ? TableThemes.For(game) : null;
            Table = ResolveTable();
            var frame = Theme != null ? Theme.frame : TableThemes.Get(Table?.theme)?.frame;
            Color clothColor = Cloth != null ? Cloth.color : settings.clothColor;
            // Cast shadow direction (toward the shadow casters, table plane): handed to the
            // cloth and frame textures so their shadows agree with the sprite shadows of
            // the balls and the cue.
            var shadowDir = -TableLighting.ShadowOffset;
            // With the light overhead the offset is about zero and can't be normalized. The
            // fallback is close to unit length (0.57² + 0.82² ≈ 0.997).
            shadowDir = shadowDir.sqrMagnitude > 1e-6f ? shadowDir.normalized : new Vector2(-0.57f, 0.82f);

            // Tracked so Clear destroys the material with the parts.
            var feltMat = Track(PoolMaterials.Opaque(settings.clothMaterial, 0.08f));
            feltMat.color = clothColor;
            Vector2 feltMin = Vector2.zero, feltSize = new Vector2(table.length, table.width);
            if (clothSprite)
            {
                // An authored sprite covers only the playing surface: feltMin and feltSize keep
                // the table's own bounds.
                feltMat.mainTexture = clothSprite.texture;
            }
            else
            {
                var maps = TableTextures.GetCloth(settings, pockets, TableTextures.ClothLook.Of(Cloth), shadowDir);
                feltMat.mainTexture = maps.Shade;
                // The quad spans the cloth plus the rails; the weave detail is tiled at
                // a constant physical scale.
                feltMat.mainTextureScale = Vector2.one;
                feltMat.color = clothColor * maps.ColorBoost;
                // The generated cloth also runs under the rails. Example: length 2.54, railWidth
                // 0.1 gives a 2.74 m quad starting at -0.1.
                feltMin = -Vector2.one * railWidth;
                feltSize += Vector2.one * (2f * railWidth);
                PoolMaterials.SetClothDetail(feltMat, maps.WeaveDetail, maps.WeaveNormal,
                    feltSize / maps.WeaveTileMetres, 0.6f);
            }
            var feltRenderer = AddQuad("Cloth", feltMin, feltSize, 0f, feltMat);
            feltRenderer.shadowCastingMode = ShadowCastingMode.Off; // the balls/cue/frame are the shadows
            ClothRenderer = feltRenderer;

            // Example: ball radius 0.0286 m gives a line about 3.4 mm wide.
            float headStringThickness = settings.ballRadius * 0.12f;
            Place(Add("HeadString", PlaceholderSprites.Square, settings.markingColor, MarkingOrder).transform,
                new Vector2(table.HeadSpot.x, table.Center.y), new Vector2(headStringThickness, table.width), MarkingLift);

            float spotSize = settings.ballRadius * 0.35f;
            Place(Add("FootSpot", PlaceholderSprites.Circle, settings.markingColor, MarkingOrder).transform,
                table.FootSpot, Vector2.one * spotSize, MarkingLift);
            Place(Add("HeadSpot", PlaceholderSprites.Circle, settings.markingColor, MarkingOrder).transform,
                table.HeadSpot, Vector2.one * spotSize, MarkingLift);

            for (int i = 0; i < pockets.Count; i++)
            {
                var pk = pockets[i];
                // Without an authored sprite the pocket holes are generated procedurally.
                var holeObj = pocketSprite != null
                    ? Add($"Pocket_{i}", pocketSprite, settings.pocketColor, PocketOrder)
                    : Add($"Pocket_{i}", TableTextures.PocketSprite(settings.pocketColor, shadowDir), Color.white, PocketOrder);
                // An authored sprite is drawn 4% wider than the mouth. Example: mouthRadius 0.06
                // gives 0.1248 m.
                float holeDiameter = pocketSprite != null
                    ? pk.mouthRadius * 2f * 1.04f
                    : TableTextures.PocketHoleRadius(pk) * 2f;
                Place(holeObj.transform, pk.Position, Vector2.one * holeDiameter, PocketLift);
            }

            // The rails: textured quad over surface + rails; opaque except at the
            // playing surface and pockets, so the felt shows through there.
            var railMat = Track(PoolMaterials.Cutout(settings.railMaterial, 0.15f));
            railMat.color = Color.white;
            if (railSprite)
            {
                railMat.mainTexture = railSprite.texture;
            }
            else
            {
                var maps = TableTextures.GetFrame(settings, pockets, shadowDir, 2048,
                    new Color?(clothColor), frame);
                railMat.mainTexture = maps.Albedo;
                PoolMaterials.SetSurfaceMaps(railMat, maps.Normal, maps.MetallicGloss);
            }
            // Placed railHeight above the felt, so it sits in front of the cloth quad at height 0.
            var railRenderer = AddQuad("Rails", new Vector2(-railWidth, -railWidth),
                new Vector2(table.length + 2f * railWidth, table.width + 2f * railWidth),
                settings.railHeight, railMat);
            // It is the table itself: it shadows the balls and the cue.
            railRenderer.shadowCastingMode = ShadowCastingMode.TwoSided;
        }

        /// <summary>Removes the generated parts (not sprites you assigned yourself).</summary>
        public void Clear()
        {
            // Parts are GameObjects; generated holds the tracked materials. Entries already
            // destroyed elsewhere are skipped.
            foreach (var p in parts)
                if (p) DestroySafe(p);
            parts.Clear();
            foreach (var o in generated)
                if (o) DestroySafe(o);
            generated.Clear();
        }

        private void OnDestroy() => Clear();

        private readonly List<GameObject> parts = new List<GameObject>();
        private readonly List<Object> generated = new List<Object>();

        private T Track<T>(T o) where T : Object
        {
            generated.Add(o);
            return o;
        }

        private GameObject Add(string name, Sprite sprite, Color color, int order)
        {
            var sr = PlaceholderSprites.CreateRenderer(name, transform, sprite, color, order);
            parts.Add(sr.gameObject);
            return sr.gameObject;
        }

        /// <summary>A quad in table coordinates: min corner, size, and height above the felt.</summary>
        private MeshRenderer AddQuad(string name, Vector2 min, Vector2 size, float height, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(min.x, min.y, -height);
            go.transform.localScale = new Vector3(size.x, size.y, 1f);
            go.AddComponent<MeshFilter>().sharedMesh = Quad;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.receiveShadows = true;
            parts.Add(go);
            return renderer;
        }

        /// <summary>
        /// One mesh shared by every TableView. Clear never destroys it.
        /// </summary>
        private static Mesh quad;

        /// <summary>Unit quad spanning [0,1]x[0,1] before scaling, front facing the camera,
        /// with UVs matching the corners and normals pointing toward the camera.</summary>
        private static Mesh Quad
        {
            get
            {
                if (quad) return quad;
                quad = new Mesh { name = "TableQuad", hideFlags = HideFlags.DontSave };
                quad.vertices = new[]
                {
                    new Vector3(0f, 0f, 0f), new Vector3(0f, 1f, 0f),
                    new Vector3(1f, 1f, 0f), new Vector3(1f, 0f, 0f),
                };
                quad.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                // Normals point to -z, the side the camera sits on.
                quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                // Clockwise as seen from -z, which Unity treats as the front face for a camera
                // looking along +z.
                quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                // The tangents serve the normal maps set on both materials. They are computed from
                // normals and UVs, so they come after them.
                quad.RecalculateTangents();
                quad.RecalculateBounds();
                return quad;
            }
        }

        private static void Place(Transform tr, Vector2 centre, Vector2 size, float height)
        {
            // -z is up, so height becomes a negative local z.
            tr.localPosition = new Vector3(centre.x, centre.y, -height);
            tr.localScale = new Vector3(size.x, size.y, 1f);
        }

        private static void DestroySafe(Object o)
        {
            // Destroy is only allowed in play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(o);
            else DestroyImmediate(o);
        }
    }
}
