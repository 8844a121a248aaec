/*
 * Loads textures from a Resources folder on first request and caches one Sheet per name, so later
 * Get, Frames and Fps calls are dictionary lookups. Load consults a manifest parsed once by
 * LoadManifest: textures listed there with more than one frame are cut into a grid of sprites,
 * others become one full-size sprite, and absent names map to a generated soft disc and are
 * recorded in Missing. ResetStatics clears every cache before each run so no sprite outlives its
 * session.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Fx
{
    /// <summary>
    /// Effect art loaded from Resources/ElteRelFx, cached and shared.
    ///
    /// A texture listed under "sheets" in the folder's manifest.json
    /// ({"cols":4,"rows":2,"frames":8,"fps":12}) is cut into a frame sheet;
    /// any other texture is a single sprite. Missing art falls back to a
    /// plain generated disc.
    /// </summary>
    public static class FxSprites
    {
        public const string Folder = "ElteRelFx";

        /// <summary>
        /// Misses are cached as fallback sheets too, so Resources is queried at most once per name.
        /// </summary>
        static readonly Dictionary<string, Sheet> cache = new Dictionary<string, Sheet>();
        static readonly HashSet<string> missing = new HashSet<string>();
        static Dictionary<string, SheetInfo> manifest;
        static Sprite fallback;

        /// <summary>Names that were requested but had no art in the folder.</summary>
        public static IReadOnlyCollection<string> Missing => missing;

        public static Sprite Get(string name) => Load(name).frames[0];

        /// <summary>Frame sequence for a sheet; a single sprite is a 1-frame
        /// sequence, which is what keeps the player uniform.</summary>
        public static Sprite[] Frames(string name) => Load(name).frames;

        /// <summary>Frame rate of a sheet (1 for single sprites).</summary>
        public static float Fps(string name) => Load(name).fps;

        /// <summary>
        /// Queries Resources directly, bypassing the cache and Missing.
        /// </summary>
        public static bool Exists(string name)
        {
            return !string.IsNullOrEmpty(name) && Resources.Load<Texture2D>(Folder + "/" + name) != null;
        }

        /// <summary>
        /// True for any listed name, whatever its frame count.
        /// </summary>
        public static bool IsSheet(string name)
        {
            LoadManifest();
            return name != null && manifest.ContainsKey(name);
        }

        [System.Serializable]
        class SheetInfo
        {
            /// <summary>
            /// Defaults stand in for fields an entry leaves out.
            /// </summary>
            public int cols = 1, rows = 1, frames = 1;
            public float fps = 10f;
        }

        sealed class Sheet
        {
            public Sprite[] frames;
            public float fps;
        }

        static Sheet Load(string name)
        {
            // Null and empty share one cache entry that always resolves to the fallback.
            name = name ?? "";
            if (cache.TryGetValue(name, out var hit)) return hit;

            LoadManifest();
            var tex = string.IsNullOrEmpty(name) ? null : Resources.Load<Texture2D>(Folder + "/" + name);
            Sheet sheet;
            if (!tex)
            {
                // Warn once per name, then use the shared plain soft disc.
                if (missing.Add(name))
                    Debug.LogWarning("[ElteRel][Fx] Missing effect art '" + name +
                        "' (Resources/" + Folder + "); using a plain fallback. " +
                        "Run: py Tools/fxart/generate.py");
                sheet = new Sheet { frames = new[] { Fallback() }, fps = 1f };
                cache[name] = sheet;
                return sheet;
            }

            // An entry with one frame or fewer is treated as a single sprite.
            if (manifest.TryGetValue(name, out var info) && info.frames > 1)
            {
                // Integer division; leftover pixels are ignored. Example: 512x256 with 4 cols and
                // 2 rows gives 128x128 cells.
                var w = tex.width / Mathf.Max(1, info.cols);
                var h = tex.height / Mathf.Max(1, info.rows);
                // Frame count is capped at the grid's cell count.
                var frames = new Sprite[Mathf.Min(info.frames, info.cols * info.rows)];
                for (var i = 0; i < frames.Length; i++)
                {
                    var x = (i % info.cols) * w;
                    // Frames run left to right, top to bottom.
                    var row = i / info.cols;
                    // Texture y starts at the bottom, so row 0 sits at height - h. Example: cols
                    // 4, i 5 gives x 128 and row 1 at y 0 in a 256-high texture.
                    var rect = new Rect(x, tex.height - (row + 1) * h, w, h);
                    frames[i] = Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                    frames[i].name = string.Format("{0}#{1}", name, i);
                }
                sheet = new Sheet { frames = frames, fps = info.fps };
            }
            else
            {
                var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                sprite.name = name;
                sheet = new Sheet { frames = new[] { sprite }, fps = 1f };
            }

            cache[name] = sheet;
            return sheet;
        }

        static void LoadManifest()
        {
            if (manifest != null) return;
            manifest = new Dictionary<string, SheetInfo>();
            var text = Resources.Load<TextAsset>(Folder + "/manifest");
            // The dictionary stays empty but non-null, so the load is not retried and every
            // texture becomes a single sprite.
            if (!text)
            {
                Debug.LogWarning("[ElteRel][Fx] Resources/" + Folder +
                    "/manifest.json is missing; sprite sheets will show one frame.");
                return;
            }
            try
            {
                // The manifest is one level deep by construction, so walk its
                // entries with a minimal scan.
                var src = text.text;
                // Finds the "sheets" key, matches its closing brace by depth, then reads each
                // quoted name followed by its brace block.
                var sheets = src.IndexOf("\"sheets\"", System.StringComparison.Ordinal);
                if (sheets < 0) return;
                var open = src.IndexOf('{', sheets);
                var depth = 0;
                var close = open;
                for (; close < src.Length; close++)
                {
                    if (src[close] == '{') depth++;
                    else if (src[close] == '}') { depth--; if (depth == 0) break; }
                }
                var body = src.Substring(open + 1, close - open - 1);
                var i = 0;
                while (true)
                {
                    var q1 = body.IndexOf('"', i);
                    if (q1 < 0) break;
                    var q2 = body.IndexOf('"', q1 + 1);
                    var sheetName = body.Substring(q1 + 1, q2 - q1 - 1);
                    var b1 = body.IndexOf('{', q2);
                    // Each entry's block ends at its first closing brace, so entries cannot
                    // contain nested objects.
                    var b2 = body.IndexOf('}', b1);
                    manifest[sheetName] = JsonUtility.FromJson<SheetInfo>(body.Substring(b1, b2 - b1 + 1));
                    i = b2 + 1;
                }
            }
            catch (System.Exception ex)
            {
                // Entries read before the failure are kept, and the manifest is not parsed again.
                Debug.LogWarning("[ElteRel][Fx] Unreadable effect manifest: " + ex.Message);
            }
        }

        static Sprite Fallback()
        {
            if (fallback) return fallback;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.name = "FxFallback";
            // Kept out of the scene and never saved.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            // Plain soft disc.
            var pixels = new Color32[64 * 64];
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    // Alpha falls linearly from full at the centre to zero at radius 32; corners
                    // past that radius clamp to zero.
                    var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32f, 32f)) / 32f;
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(1f - d) * 255f));
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            fallback = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            fallback.name = "FxFallback";
            return fallback;
        }

        /// <summary>
        /// Runs at subsystem registration, before scenes load, so each run rebuilds caches and
        /// manifest.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            cache.Clear();
            missing.Clear();
            manifest = null;
            fallback = null;
        }
    }
}
