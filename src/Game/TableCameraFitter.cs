using ElteRel.Core;
using UnityEngine;

namespace ElteRel.Game
{
    /// <summary>
    /// Orthographic framing that works on any phone, landscape or portrait:
    /// the whole table fits both axes, with reserves for the HUD or touch buttons.
    /// The camera is snapped back (no smooth-follow).
    ///
    /// Orthographic cameras don't need FOV handling; the reserves are fractions of
    /// the screen so they read the same in both orientations.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class TableCameraFitter : MonoBehaviour
    {
        /// <summary>Top bar, bottom info band as laid out for the match (see PoolHud).</summary>
        public const float TopBarUnits = 96f;
        public const float BottomBarUnits = 72f;
        /// <summary>History rail left + ability bar right; narrow screens only
        /// (PoolHud's vertical-bar branch).</summary>
        public const float SideColumnUnits = 272f;

        public PoolGameManager game;
        [Tooltip("Extra world-space margin around the rails (m).")]
        public float margin = 0.05f;
        [Tooltip("Frame the table for the match HUD (top bar, bottom band, side columns; see PoolHud / MatchOverlay) instead of the reserves below.")]
        public bool matchHud = true;
        [Tooltip("Fraction of screen height reserved at the top for the HUD.")]
        [Range(0f, 0.4f)] public float topReserve = 0.12f;
        [Tooltip("Fraction of screen height reserved at the bottom for the HUD.")]
        [Range(0f, 0.4f)] public float bottomReserve = 0.10f;
        [Tooltip("Fraction of screen WIDTH kept free on each side (ability bar / spin control) when the screen is narrow.")]
        [Range(0f, 0.3f)] public float sideReserve = 0f;
        [Tooltip("Distance (m) from the camera to the felt. Doesn't change the framing (orthographic).")]
        public float cameraDistance = 1.5f;
        [Tooltip("Visible depth (m) above the felt; everything taller (cue, aim line) must fit inside.")]
        public float depthAboveFelt = 0.4f;

        private Camera cam;

        private void Awake() => cam = GetComponent<Camera>();

        // Not [ExecuteAlways]: in edit mode the scene view must stay free (no
        // fighting, no camera switching). The game is the Main Camera, so runtime panning still refits.
        private void LateUpdate()
        {
            Fit();
        }

        public void Fit()
        {
            if (!cam) cam = GetComponent<Camera>();
            // With no settings there is no table size to frame, so the camera keeps its last
            // framing.
            if (!game || !game.Settings || !cam) return;
            var s = game.Settings;
            float top = topReserve, bottom = bottomReserve, side = sideReserve, spare = margin;
            // The size check keeps the reserve divisions below from dividing by zero.
            if (matchHud && Screen.height > 0 && Screen.width > 0)
            {
                // Same units MatchOverlay lays out (title 96, actions 72,
                // side columns 272): convert to screen fractions.
                float k = DisplaySetup.CanvasScale;
                top = TopBarUnits * k / Screen.height;
                bottom = BottomBarUnits * k / Screen.height;
                side = SideColumnUnits * k / Screen.width;
                // In HUD mode a fixed spare margin replaces the margin field.
                spare = 0.008f;
            }
            // Example: length 2.54, railWidth 0.1, spare 0.008 gives 2.54 + 2 * 0.108 = 2.756 m.
            float width = s.table.length + 2f * (s.railWidth + spare);
            float height = s.table.width + 2f * (s.railWidth + spare);
            if (width <= 0f || height <= 0f) return;

            // Vertically, the visible band's center must be at the felt center.
            float vBand = Mathf.Max(0.2f, 1f - top - bottom);
            float sizeV = height * 0.5f / vBand;
            // Horizontally every screen column must fit: floor the safe width
            // (literally the visible one in landscape, an approximation in portrait).
            float hBand = Mathf.Max(0.3f, 1f - 2f * side);
            // The 0.01 floor keeps a zero aspect from dividing by zero.
            float sizeH = width * 0.5f / Mathf.Max(cam.aspect * hBand, 0.01f);
            cam.orthographic = true;
            // The larger size wins, so both axes fit.
            cam.orthographicSize = Mathf.Max(sizeV, sizeH);

            var felt = game.TableToWorld(s.table.Center);
            // The band's center is off the screen center by (top - bottom) / 2 of the
            // screen height, i.e. (bottom - top) * orthographicSize world units.
            float offsetY = (bottom - top) * cam.orthographicSize;
            // Keeps the distance at least 0.05 beyond depthAboveFelt, so the near plane can never
            // reach the felt.
            float dist = Mathf.Max(cameraDistance, depthAboveFelt + 0.05f);
            transform.position = new Vector3(felt.x, felt.y - offsetY, felt.z - dist);
            // Tight clip planes around the table: the near plane leaves depthAboveFelt
            // of room above the felt, the far plane sits just behind it.
            cam.nearClipPlane = Mathf.Max(0.01f, dist - depthAboveFelt);
            // The far plane sits 0.05 behind the felt, so the felt is never clipped.
            cam.farClipPlane = dist + 0.05f;
        }
    }
}
