// Stand-in for the Unity engine (not Unity's code): Canvas, CanvasGroup, CanvasScaler and GraphicRaycaster, written from the game's calls.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : UIBehaviour
    {
        internal static readonly List<Canvas> Enabled = new List<Canvas>();

        [SerializeField] RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] Camera m_Camera;
        [SerializeField] float m_PlaneDistance = 100f;
        [SerializeField] bool m_PixelPerfect;
        [SerializeField] bool m_OverrideSorting;
        [SerializeField] int m_SortingOrder;
        [SerializeField] string m_SortingLayerName = "Default";
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] float m_ReferencePixelsPerUnit = 100f;

        [NonSerialized] internal CanvasScaler scaler;

        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public Camera worldCamera { get => m_Camera; set => m_Camera = value; }
        public float planeDistance { get => m_PlaneDistance; set => m_PlaneDistance = value; }
        public bool pixelPerfect { get => m_PixelPerfect; set => m_PixelPerfect = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public string sortingLayerName { get => m_SortingLayerName; set => m_SortingLayerName = value ?? "Default"; }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }

        // A nested canvas has its root's scale. A root canvas in a screen-space mode with an enabled
        // CanvasScaler takes the scaler's answer for the current screen.
        public float scaleFactor
        {
            get
            {
                var root = rootCanvas;
                if (root != this) return root.scaleFactor;
                if (scaler != null && scaler.isActiveAndEnabled && m_RenderMode != RenderMode.WorldSpace)
                    m_ScaleFactor = scaler.ComputeScale();
                return m_ScaleFactor;
            }
            set => m_ScaleFactor = Mathf.Max(1e-4f, value);
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform p = transform.parent; p != null; p = p.parent)
                {
                    var c = p is RectTransform rt ? rt.ownCanvas : null;
                    if (c != null && c.enabled) top = c;
                }
                return top;
            }
        }

        public bool isRootCanvas
        {
            get
            {
                for (Transform p = transform.parent; p != null; p = p.parent)
                {
                    var c = p is RectTransform rt ? rt.ownCanvas : null;
                    if (c != null && c.enabled) return false;
                }
                return true;
            }
        }

        // Brings the layout of every canvas up to date (rects and positions are always current).
        public static void ForceUpdateCanvases()
        {
            foreach (var c in Enabled.ToArray())
                if (c != null && c.isActiveAndEnabled && c.isRootCanvas && c.transform is RectTransform rt)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        }

        protected override void Awake()
        {
            base.Awake();
            var rt = EnsureRectTransform();
            rt.ownCanvas = this;
            if (scaler == null) scaler = GetComponent<CanvasScaler>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!Enabled.Contains(this)) Enabled.Add(this);
        }

        protected override void OnDisable()
        {
            Enabled.Remove(this);
            base.OnDisable();
        }

        // A root canvas lays out its content once a frame, after the scripts' LateUpdate has had its turn
        // or not (the order among LateUpdates is not fixed).
        void LateUpdate()
        {
            if (isRootCanvas && transform is RectTransform rt) LayoutRebuilder.Rebuild(rt, false);
        }

        protected override void OnDestroy()
        {
            Enabled.Remove(this);
            if (transform is RectTransform rt && rt.ownCanvas == this) rt.ownCanvas = null;
            base.OnDestroy();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;
        [SerializeField] bool m_IgnoreParentGroups;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }

        // Whether the groups above (and on) an object let it be interacted with, as Selectable asks.
        internal static bool AllowsInteraction(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) return true;
            }
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters = 0, Millimeters = 1, Inches = 2, Points = 3, Picas = 4 }

        [SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] float m_MatchWidthOrHeight;
        [SerializeField] Unit m_PhysicalUnit = Unit.Points;
        [SerializeField] float m_FallbackScreenDPI = 96f;

        [NonSerialized] Canvas m_Canvas;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = Mathf.Max(0.01f, value); }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set => m_ScreenMatchMode = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }
        public Unit physicalUnit { get => m_PhysicalUnit; set => m_PhysicalUnit = value; }
        public float fallbackScreenDPI { get => m_FallbackScreenDPI; set => m_FallbackScreenDPI = value; }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_Canvas = GetComponent<Canvas>();
            if (m_Canvas != null) m_Canvas.scaler = this;
        }

        protected override void OnDisable()
        {
            // Like Unity, this puts the canvas's scale factor back to 1. Unity also resets the
            // canvas's referencePixelsPerUnit to 100, and this stub does not. Once the scaler is
            // off, Canvas.scaleFactor stops recomputing, so the 1 stays until the scale factor is
            // set again.
            if (m_Canvas != null) m_Canvas.scaleFactor = 1f;
            base.OnDisable();
        }

        // The scale factor for the current screen.
        internal float ComputeScale()
        {
            float w = Screen.width, h = Screen.height;
            switch (m_UiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                {
                    float rw = Mathf.Max(1e-4f, m_ReferenceResolution.x), rh = Mathf.Max(1e-4f, m_ReferenceResolution.y);
                    float sw = w / rw, sh = h / rh;
                    switch (m_ScreenMatchMode)
                    {
                        case ScreenMatchMode.Expand: return Mathf.Max(1e-4f, Mathf.Min(sw, sh));
                        case ScreenMatchMode.Shrink: return Mathf.Max(1e-4f, Mathf.Max(sw, sh));
                        default:
                            // Matching is done in log space, so a screen twice as wide and half as high
                            // with match 0.5 keeps the scale at 1.
                            float lw = MathF.Log2(Mathf.Max(1e-4f, sw)), lh = MathF.Log2(Mathf.Max(1e-4f, sh));
                            float t = Mathf.Clamp01(m_MatchWidthOrHeight);
                            return Mathf.Max(1e-4f, MathF.Pow(2f, lw + (lh - lw) * t));
                    }
                }
                case ScaleMode.ConstantPhysicalSize:
                {
                    float dpi = Screen.dpi > 0f ? Screen.dpi : m_FallbackScreenDPI;
                    float target = 1f;
                    switch (m_PhysicalUnit)
                    {
                        case Unit.Centimeters: target = 2.54f; break;
                        case Unit.Millimeters: target = 25.4f; break;
                        case Unit.Inches: target = 1f; break;
                        case Unit.Points: target = 72f; break;
                        case Unit.Picas: target = 6f; break;
                    }
                    return Mathf.Max(1e-4f, dpi / target);
                }
                default:
                    return m_ScaleFactor;
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        [SerializeField] bool m_IgnoreReversedGraphics = true;

        public bool ignoreReversedGraphics { get => m_IgnoreReversedGraphics; set => m_IgnoreReversedGraphics = value; }

        // Screen-space canvases (both modes) are laid out in screen pixels here, so they need no camera.
        public override Camera eventCamera
        {
            get
            {
                var canvas = GetComponent<Canvas>();
                // This stub returns null for every screen-space canvas, including a
                // ScreenSpaceCamera canvas that has a worldCamera. Unity returns that camera in
                // that case, and gives null only for overlay canvases and for camera-mode canvases
                // without a camera. For world-space canvases, both fall back to Camera.main when
                // no camera is set.
                if (canvas == null || canvas.rootCanvas.renderMode != RenderMode.WorldSpace) return null;
                var cam = canvas.rootCanvas.worldCamera;
                return cam != null ? cam : Camera.main;
            }
        }
    }
}
