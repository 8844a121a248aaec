// Stand-in for the Unity engine (not Unity's code): rendering, the camera and its projection maths, written from the game's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    // Nothing is drawn; the camera converts between world, viewport and screen points. It looks along its
    // transform's +Z with +Y up, screen pixels count from the bottom-left, and z is the depth along the view.
    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        float fov = 60f, aspectSet = -1f;
        Rect viewport = new Rect(0f, 0f, 1f, 1f);

        public Camera() { cameras.Add(this); }

        public float fieldOfView { get => fov; set => fov = Mathf.Clamp(value, 0.00001f, 179f); }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }

        // The normalised viewport rectangle, kept inside 0..1 as Unity does.
        public Rect rect
        {
            get => viewport;
            set
            {
                float x0 = Mathf.Clamp01(value.x), y0 = Mathf.Clamp01(value.y);
                float x1 = Mathf.Clamp01(value.x + value.width), y1 = Mathf.Clamp01(value.y + value.height);
                viewport = new Rect(x0, y0, Mathf.Max(0f, x1 - x0), Mathf.Max(0f, y1 - y0));
            }
        }

        // The viewport in pixels of the screen, or of the target texture when there is one.
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture ? targetTexture.width : Screen.width;
                float h = targetTexture ? targetTexture.height : Screen.height;
                return new Rect(viewport.x * w, viewport.y * h, viewport.width * w, viewport.height * h);
            }
        }

        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);

        // Width over height of the viewport unless set.
        public float aspect
        {
            get
            {
                if (aspectSet > 0f) return aspectSet;
                var p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set => aspectSet = value;
        }

        public void ResetAspect() => aspectSet = -1f;

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => !c);
                foreach (var c in cameras)
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 c = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float a = aspect;
            if (orthographic)
            {
                float s = orthographicSize;
                return new Vector3(0.5f + c.x / (2f * s * a), 0.5f + c.y / (2f * s), c.z);
            }
            float t = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            return new Vector3(0.5f + 0.5f * c.x / (c.z * t * a), 0.5f + 0.5f * c.y / (c.z * t), c.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float a = aspect, z = position.z, nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            Vector3 c;
            if (orthographic)
                c = new Vector3(nx * orthographicSize * a, ny * orthographicSize, z);
            else
            {
                float t = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                c = new Vector3(nx * z * t * a, ny * z * t, z);
            }
            return transform.position + transform.rotation * c;
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var p = pixelRect;
            return new Vector3(p.width > 0f ? (position.x - p.x) / p.width : 0f,
                p.height > 0f ? (position.y - p.y) / p.height : 0f, position.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }
    }
}
