// Stand-in for the Unity engine (not Unity's code): RectTransform and RectTransformUtility, written from the game's calls.
using System;

namespace UnityEngine
{
    // The anchored layout is the truth: anchors, pivot, sizeDelta and anchoredPosition are stored, and the
    // Transform's localPosition is derived from them and from the parent's rect whenever it is read (the
    // Transform's world maths read it through the virtual property).
    public class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_AnchoredPosition;
        [SerializeField] float m_PositionZ;

        // The Canvas on this object, set by the Canvas itself.
        [NonSerialized] internal Canvas ownCanvas;

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        /// <summary>
        /// These only store values: in Unity a screen-space root canvas drives sizeDelta and
        /// anchoredPosition to match the screen, while here they keep what was stored and only rect
        /// and localPosition report the screen.
        /// </summary>
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_PositionZ);
            set { m_AnchoredPosition = new Vector2(value.x, value.y); m_PositionZ = value.z; }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 max = offsetMax;
                m_SizeDelta = max - value;
                m_AnchoredPosition = value + Vector2.Scale(m_SizeDelta, m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 min = offsetMin;
                m_SizeDelta = value - min;
                m_AnchoredPosition = min + Vector2.Scale(m_SizeDelta, m_Pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        // A root canvas in a screen-space mode covers the screen (in canvas units); so does a RectTransform
        // with no RectTransform parent. A world-space canvas's size is its sizeDelta.
        Vector2 Size()
        {
            if (ScreenRoot(out float scale)) return ScreenSize() / scale;
            if (parent is RectTransform p)
            {
                Vector2 ps = p.rect.size;
                return new Vector2(ps.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                                   ps.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
            }
            if (ownCanvas != null && ownCanvas.renderMode == RenderMode.WorldSpace) return m_SizeDelta;
            return ScreenSize() / (ownCanvas != null ? Mathf.Max(1e-4f, ownCanvas.scaleFactor) : 1f);
        }

        internal static Vector2 ScreenSize() => new Vector2(Screen.width, Screen.height);

        internal bool ScreenRoot(out float scale)
        {
            scale = 1f;
            var c = ownCanvas;
            if (c == null || !c.enabled || c.renderMode == RenderMode.WorldSpace || !c.isRootCanvas) return false;
            scale = Mathf.Max(1e-4f, c.scaleFactor);
            return true;
        }

        // The point in the parent's space that anchoredPosition is measured from: the anchors' rectangle
        // at the pivot's fraction.
        Vector2 ReferencePoint()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            Rect pr = p.rect;
            float fx = m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x;
            float fy = m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y;
            return new Vector2(pr.xMin + pr.width * fx, pr.yMin + pr.height * fy);
        }

        public override Vector3 localPosition
        {
            get
            {
                if (ScreenRoot(out _))
                {
                    // The screen-space root sits with its pivot on the screen, whose pixels are world units.
                    Vector2 s = ScreenSize();
                    var world = new Vector3(m_Pivot.x * s.x, m_Pivot.y * s.y, 0f);
                    var par = parent;
                    return par == null ? world : par.InverseTransformPoint(world);
                }
                Vector2 r = ReferencePoint();
                return new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_PositionZ);
            }
            set
            {
                // A screen-space root is placed by its canvas.
                if (ScreenRoot(out _)) return;
                Vector2 r = ReferencePoint();
                m_AnchoredPosition = new Vector2(value.x - r.x, value.y - r.y);
                m_PositionZ = value.z;
            }
        }

        public override Vector3 localScale
        {
            get
            {
                if (ScreenRoot(out float s)) return new Vector3(s, s, s);
                return base.localScale;
            }
            set => base.localScale = value;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 ps = parent is RectTransform p ? p.rect.size : Vector2.zero;
            Vector2 sd = m_SizeDelta;
            if (axis == Axis.Horizontal) sd.x = size - ps.x * (m_AnchorMax.x - m_AnchorMin.x);
            else sd.y = size - ps.y * (m_AnchorMax.y - m_AnchorMin.y);
            sizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool vertical = edge == Edge.Top || edge == Edge.Bottom;
            bool far = edge == Edge.Top || edge == Edge.Right;
            float a = far ? 1f : 0f;
            if (vertical)
            {
                m_AnchorMin.y = m_AnchorMax.y = a;
                m_SizeDelta.y = size;
                m_AnchoredPosition.y = far ? -inset - size * (1f - m_Pivot.y) : inset + size * m_Pivot.y;
            }
            else
            {
                m_AnchorMin.x = m_AnchorMax.x = a;
                m_SizeDelta.x = size;
                m_AnchoredPosition.x = far ? -inset - size * (1f - m_Pivot.x) : inset + size * m_Pivot.x;
            }
        }

        // Positions are derived whenever they are read, so there is nothing to bring up to date.
        public void ForceUpdateRectTransforms() { }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }

        // A null camera means a screen-space canvas, whose world units are screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            Vector3 origin, dir;
            if (cam == null)
            {
                origin = new Vector3(screenPoint.x, screenPoint.y, -100f);
                dir = new Vector3(0f, 0f, 1f);
            }
            else
            {
                origin = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.nearClipPlane));
                Vector3 far = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.nearClipPlane + 1f));
                dir = far - origin;
            }
            // The rect's plane, from its rotation (a zero z scale does not flatten it away).
            Vector3 p0 = rect.position;
            Vector3 normal = rect.rotation * new Vector3(0f, 0f, 1f);
            float denom = Vector3.Dot(normal, dir);
            if (Mathf.Abs(denom) < 1e-12f) return false;
            // Unity's plane raycast here also fails when the plane lies behind the ray's start (a
            // negative t); this stub accepts such a hit and returns true.
            float t = Vector3.Dot(normal, p0 - origin) / denom;
            worldPoint = origin + dir * t;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            Vector3 l = rect.InverseTransformPoint(world);
            localPoint = new Vector2(l.x, l.y);
            return true;
        }
    }
}
