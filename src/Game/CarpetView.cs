using ElteRel.Game.Stage;
using ElteRel.Progression;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElteRel.Game
{
    /// <summary>
    /// The carpet the match calls for, under the whole table: its field (a mesh reaching past
    /// the rails on every side), the border 9-sliced around the rails, and a dark vignette
    /// under the rail surround. Every piece is CarpetArt material recoloured in the carpet's
    /// palette, so a new colourway is metadata rather than new art.
    ///
    /// It draws at sortingOrder -40..-38 and sits at z=Below under the table surface. The field
    /// is a mesh that casts and receives no shadows.
    ///
    /// When the carpet names an environment, that room is built instead and the field, border
    /// and vignette are hidden. Everything rebuilds when the carpet or the table size changes.
    /// </summary>
    public class CarpetView : MonoBehaviour
    {
        /// <summary>Field, the lowest layer.</summary>
        public const int FieldOrder = -40;
        /// <summary>
        /// Above the field and under the border, so the band covers the line where the shadow
        /// begins.
        /// </summary>
        public const int VignetteOrder = -39;
        public const int BorderOrder = -38;

        /// <summary>How far the field runs past the rails on every side.</summary>
        public const float Reach = 3.6f;

        const float Below = 0.01f;

        public PoolGameManager game;

        /// <summary>The carpet currently composed. Null before the first Apply.</summary>
        public CarpetDefinition Current { get; private set; }

        // The carpet's field: a flat mesh under the table, drawn with no shadows.
        public MeshRenderer Field { get; private set; }
        Material fieldMaterial;
        Mesh fieldMesh;

        // Vignette and border: 9-sliced sprites around the table.
        public SpriteRenderer VignetteRenderer { get; private set; }
        public SpriteRenderer BorderRenderer { get; private set; }

        /// <summary>The room the carpet's environment builds, or null.</summary>
        public Component Room { get; private set; }

        Vector3 builtFor;
        string builtCarpet;

        public static CarpetView Create(PoolGameManager game)
        {
            var go = new GameObject("Carpet");
            var view = go.AddComponent<CarpetView>();
            view.game = game;
            return view;
        }

        void OnEnable() { PlayerDataService.Changed += OnDataChanged; }
        void OnDisable() { PlayerDataService.Changed -= OnDataChanged; }
        void OnDataChanged() { builtCarpet = null; }   // next LateUpdate rebuilds

        void LateUpdate()
        {
            if (!game || !game.Settings) return;
            var s = game.Settings;
            // Packing length, width and rail width into one Vector3 lets a single comparison catch
            // a change in any of them.
            var size = new Vector3(s.table.length, s.table.width, s.railWidth);
            // A stage's own carpet wins; otherwise practice uses the locker's, and a match the
            // equipped one.
            var stageCarpet = MatchStage.For(game)?.carpet;
            var carpet = !string.IsNullOrEmpty(stageCarpet)
                ? ItemCatalog.Current.Carpet(stageCarpet)
                : game.Mode == GameMode.Practice ? PracticeLocker.Carpet() : Shop.EquippedCarpet();
            string key = carpet != null ? carpet.id : "";
            if (size == builtFor && key == builtCarpet && (Field || Room)) return;
            Apply(carpet);
        }

        /// <summary>Compose the given carpet (the starter one when null) into the scene, at the
        /// size the game's settings call for.</summary>
        public void Apply(CarpetDefinition carpet)
        {
            // Falls back to the starter carpet; if the catalog has none either, nothing is built.
            if (carpet == null) carpet = ItemCatalog.Current.StarterCarpet;
            if (!game || !game.Settings || carpet == null) return;
            var s = game.Settings;
            var tc = s.table;

            // Sit under the table view when there is one, otherwise under the game itself.
            var strip = game.GetComponentInChildren<TableView>(true);
            // With worldPositionStays false and the resets below, the carpet works in the parent's
            // table frame, the frame every size below is measured in.
            transform.SetParent(strip ? strip.transform : game.transform, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            Current = carpet;
            // Recorded before building, so LateUpdate treats this carpet and size as done even
            // when a room takes over below.
            builtCarpet = carpet.id;
            builtFor = new Vector3(tc.length, tc.width, s.railWidth);

            // The table spans 0..length, so half is its centre. Reach is the outer size across
            // both rails: a 2.54 × 1.27 table with 0.1 m rails gives 2.74 × 1.47.
            var half = new Vector2(tc.length, tc.width) * 0.5f;
            var reach = new Vector2(tc.length, tc.width) + Vector2.one * (2f * s.railWidth);

            // A carpet's environment replaces the field, vignette and border while it draws.
            if (Room) Destroy(Room.gameObject);
            Room = null;
            if (StageEnvironments.Has(carpet.environment))
                Room = StageEnvironments.Create(carpet.environment, game, transform);
            // The ring pieces show only when no room was built. With a room the method returns
            // here, so Field can still be null.
            bool ring = Room == null;
            if (Field) Field.gameObject.SetActive(ring);
            if (VignetteRenderer) VignetteRenderer.gameObject.SetActive(ring);
            if (BorderRenderer) BorderRenderer.gameObject.SetActive(ring);
            if (!ring) return;

            if (!Field)
            {
                var go = new GameObject("CarpetField");
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>();
                Field = go.AddComponent<MeshRenderer>();
                Field.shadowCastingMode = ShadowCastingMode.Off;
                Field.receiveShadows = false;
                Field.lightProbeUsage = LightProbeUsage.Off;
                Field.reflectionProbeUsage = ReflectionProbeUsage.Off;
                Field.sortingOrder = FieldOrder;
                // The material and mesh belong to this view rather than CarpetArt's caches;
                // OnDestroy frees them.
                fieldMaterial = new Material(Shader.Find("Sprites/Default"))
                    { name = "CarpetField", hideFlags = HideFlags.HideAndDontSave };
                Field.sharedMaterial = fieldMaterial;
            }
            fieldMaterial.mainTexture = CarpetArt.Tile(carpet);

            // The field runs Reach past the rails on every side; world metres per tile keep the
            // pattern's scale independent of the table.
            var extent = reach * 0.5f + Vector2.one * Reach;
            float tile = CarpetArt.TileMetres(carpet.pattern);
            if (!fieldMesh)
                fieldMesh = new Mesh { name = "CarpetField", hideFlags = HideFlags.HideAndDontSave };
            var corners = new[]
            {
                half + new Vector2(-extent.x, -extent.y),
                half + new Vector2(-extent.x, extent.y),
                half + new Vector2(extent.x, extent.y),
                half + new Vector2(extent.x, -extent.y),
            };
            var o = new Vector3[4];
            var u = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                o[i] = new Vector3(corners[i].x, corners[i].y, Below);
                // The table centre maps to UV 0.5, so a tile is always centred on the table and
                // Repeat wrap tiles it outward. Damask at 0.62 m puts the 4.97 m edge at U ≈ 8.5.
                u[i] = (corners[i] - half) / tile + Vector2.one * 0.5f;
            }
            // Cleared first, so the new vertex array is never checked against a stale triangle
            // list.
            fieldMesh.Clear();
            fieldMesh.vertices = o; fieldMesh.uv = u;
            // Sprites/Default multiplies by vertex colour, and white leaves the composed texture
            // unchanged.
            fieldMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Unity treats clockwise winding as the front, so this order faces a viewer on the -z
            // side looking along +z.
            fieldMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            fieldMesh.RecalculateBounds();
            Field.GetComponent<MeshFilter>().sharedMesh = fieldMesh;

            if (!VignetteRenderer) VignetteRenderer = Sliced("CarpetVignette", VignetteOrder);
            VignetteRenderer.sprite = CarpetArt.Vignette;
            const float VignettePpm = 3.5f;
            VignetteRenderer.transform.localPosition = new Vector3(half.x, half.y, Below);
            VignetteRenderer.transform.localScale = new Vector3(VignettePpm, VignettePpm, 1f);
            // The 3.5 scale makes the sprite's 1-unit sliced edges 3.5 m, and the added 2×3.5
            // cancels them. The clear middle ends 0.1 m past the rails, and the shadow is full
            // 0.42 × 3.5 ≈ 1.47 m beyond that.
            VignetteRenderer.size = (reach + Vector2.one * (0.2f + 2f * VignettePpm)) / VignettePpm;

            if (!BorderRenderer) BorderRenderer = Sliced("CarpetBorder", BorderOrder);
            BorderRenderer.sprite = CarpetArt.Border(carpet);
            // The band's reach past the rails on either side.
            BorderRenderer.size = reach + Vector2.one * (2f * (CarpetArt.BorderMetres - CarpetArt.BorderUnderRail));
            BorderRenderer.transform.localPosition = new Vector3(half.x, half.y, Below);
        }

        SpriteRenderer Sliced(string name, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.drawMode = SpriteDrawMode.Sliced;
            r.sortingOrder = order;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        void OnDestroy()
        {
            // Both are HideAndDontSave and belong to this view. The textures and sprites stay,
            // since CarpetArt's caches share them.
            if (fieldMaterial) Destroy(fieldMaterial);
            if (fieldMesh) Destroy(fieldMesh);
        }
    }
}
