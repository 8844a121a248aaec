// Stand-in for the Unity engine (not Unity's code): uGUI layout (layout elements, groups, fitters, LayoutRebuilder, LayoutUtility), written from the game's calls.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f, m_MinHeight = -1f, m_PreferredWidth = -1f, m_PreferredHeight = -1f;
        [SerializeField] float m_FlexibleWidth = -1f, m_FlexibleHeight = -1f;
        [SerializeField] int m_LayoutPriority = 1;

        /// <summary>
        /// These setters only store the value, where Unity's LayoutElement also marks the layout
        /// for rebuild when a value changes; in this stub MarkLayoutForRebuild does nothing in any
        /// case.
        /// </summary>
        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public virtual float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        public virtual int layoutPriority { get => m_LayoutPriority; set => m_LayoutPriority = value; }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    // Layout groups place and size their active children as uGUI's do: anchored to the top-left, along
    // the group's axis in order, with the child alignment taking up spare room.
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        // The position this group last gave each child, per axis. The layout runs every frame, but a child
        // that other code moved keeps its place until the layout itself changes (its size or anchors are
        // put back at once), much as uGUI lays out again only when something changes size.
        [NonSerialized] readonly Dictionary<RectTransform, float>[] m_Applied =
            { new Dictionary<RectTransform, float>(), new Dictionary<RectTransform, float>() };

        public RectOffset padding { get => m_Padding ??= new RectOffset(); set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }

        protected RectTransform rectTransform => EnsureRectTransform();

        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                var t = transform;
                for (int i = 0; i < t.childCount; i++)
                {
                    if (!(t.GetChild(i) is RectTransform rc) || !rc.gameObject.activeInHierarchy) continue;
                    var ignorer = rc.GetComponent<ILayoutIgnorer>();
                    if (ignorer is Behaviour b && b.isActiveAndEnabled && ignorer.ignoreLayout) continue;
                    list.Add(rc);
                }
                return list;
            }
        }

        /// <summary>
        /// Empty in this stub, and the size properties below are worked out from the children each
        /// time they are read (memoised during a rebuild); in Unity these calls gather the children
        /// and compute stored totals that those properties then return.
        /// </summary>
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => Measured(0).x;
        public virtual float preferredWidth => Measured(0).y;
        public virtual float flexibleWidth => Measured(0).z;
        public virtual float minHeight => Measured(1).x;
        public virtual float preferredHeight => Measured(1).y;
        public virtual float flexibleHeight => Measured(1).z;
        public virtual int layoutPriority => 0;

        Vector3 Measured(int axis) => LayoutUtility.MemoTotals(this, axis);

        // (min, preferred, flexible) of the whole group along an axis.
        internal abstract Vector3 Totals(int axis);

        // Sets the children's positions and sizes along one axis (0 horizontal, 1 vertical).
        internal abstract void Arrange(int axis, bool force);

        protected float GetAlignmentOnAxis(int axis) =>
            axis == 0 ? ((int)m_ChildAlignment % 3) * 0.5f : ((int)m_ChildAlignment / 3) * 0.5f;

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding) =>
            StartOffset(axis, requiredSpaceWithoutPadding, Size(rectTransform.rect.size, axis));

        internal float StartOffset(int axis, float requiredSpaceWithoutPadding, float available)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            return (axis == 0 ? padding.left : padding.top) + (available - required) * GetAlignmentOnAxis(axis);
        }

        internal static float Size(Vector2 v, int axis) => axis == 0 ? v.x : v.y;

        // Places a child at pos from the left (x) or top (y) edge; a negative size keeps the child's own.
        protected void SetChildAlongAxis(RectTransform child, int axis, float pos, float size, bool force)
        {
            if (child == null) return;
            bool keepSize = size < 0f;
            if (keepSize) size = Size(child.sizeDelta, axis);
            var applied = m_Applied[axis];
            if (!force && applied.TryGetValue(child, out float last) && last == pos)
            {
                float anchor = axis == 0 ? 0f : 1f;
                bool anchored = axis == 0 ? child.anchorMin.x == anchor && child.anchorMax.x == anchor
                                          : child.anchorMin.y == anchor && child.anchorMax.y == anchor;
                if (anchored && (keepSize || Size(child.sizeDelta, axis) == size)) return;
            }
            applied[child] = pos;
            child.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true, m_ChildControlHeight = true;
        [SerializeField] protected bool m_ChildScaleWidth, m_ChildScaleHeight;
        [SerializeField] protected bool m_ReverseArrangement;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }
        public bool childScaleWidth { get => m_ChildScaleWidth; set => m_ChildScaleWidth = value; }
        public bool childScaleHeight { get => m_ChildScaleHeight; set => m_ChildScaleHeight = value; }
        public bool reverseArrangement { get => m_ReverseArrangement; set => m_ReverseArrangement = value; }

        internal abstract bool IsVertical { get; }

        void ChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool expand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            if (control)
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            else
            {
                min = preferred = Size(child.sizeDelta, axis);
                flexible = 0f;
            }
            if (expand) flexible = Mathf.Max(flexible, 1f);
        }

        float ScaleOf(RectTransform child, int axis)
        {
            bool use = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
            return use ? (axis == 0 ? child.localScale.x : child.localScale.y) : 1f;
        }

        internal override Vector3 Totals(int axis)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool along = (axis == 1) == IsVertical;
            float min = 0f, preferred = 0f, flexible = 0f;
            var children = rectChildren;
            foreach (var child in children)
            {
                ChildSizes(child, axis, out float cMin, out float cPref, out float cFlex);
                float s = ScaleOf(child, axis);
                cMin *= s; cPref = Mathf.Max(cMin, cPref * s); cFlex *= s;
                if (along) { min += cMin + m_Spacing; preferred += cPref + m_Spacing; flexible += cFlex; }
                else { min = Mathf.Max(min, cMin); preferred = Mathf.Max(preferred, cPref); flexible = Mathf.Max(flexible, cFlex); }
            }
            if (along && children.Count > 0) { min -= m_Spacing; preferred -= m_Spacing; }
            min += pad;
            preferred = Mathf.Max(min, preferred + pad);
            return new Vector3(min, preferred, flexible);
        }

        internal override void Arrange(int axis, bool force)
        {
            var children = rectChildren;
            if (m_ReverseArrangement) children.Reverse();
            float size = Size(rectTransform.rect.size, axis);
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            float alignment = GetAlignmentOnAxis(axis);
            bool along = (axis == 1) == IsVertical;
            float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);

            if (!along)
            {
                foreach (var child in children)
                {
                    ChildSizes(child, axis, out float min, out float pref, out float flex);
                    float s = ScaleOf(child, axis);
                    float space = Mathf.Clamp(inner, min, flex > 0f ? size : pref);
                    float start = StartOffset(axis, space * s, size);
                    if (control) SetChildAlongAxis(child, axis, start, space, force);
                    else SetChildAlongAxis(child, axis, start + (space - Size(child.sizeDelta, axis)) * alignment * s, -1f, force);
                }
                return;
            }

            Vector3 totals = LayoutUtility.MemoTotals(this, axis);
            float pos = axis == 0 ? padding.left : padding.top;
            float flexMultiplier = 0f, minMaxLerp = 0f;
            float surplus = size - totals.y;
            if (surplus > 0f)
            {
                if (totals.z == 0f) pos = StartOffset(axis, totals.y - (axis == 0 ? padding.horizontal : padding.vertical), size);
                else flexMultiplier = surplus / totals.z;
            }
            if (totals.x != totals.y) minMaxLerp = Mathf.Clamp01((size - totals.x) / (totals.y - totals.x));

            foreach (var child in children)
            {
                ChildSizes(child, axis, out float min, out float pref, out float flex);
                float s = ScaleOf(child, axis);
                float childSize = Mathf.Lerp(min, Mathf.Max(min, pref), minMaxLerp) + flex * flexMultiplier;
                if (control) SetChildAlongAxis(child, axis, pos, childSize, force);
                else SetChildAlongAxis(child, axis, pos + (childSize - Size(child.sizeDelta, axis)) * alignment, -1f, force);
                pos += childSize * s + m_Spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => true;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        [SerializeField] Corner m_StartCorner = Corner.UpperLeft;
        [SerializeField] Axis m_StartAxis = Axis.Horizontal;
        [SerializeField] Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Spacing = Vector2.zero;
        [SerializeField] Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] int m_ConstraintCount = 2;

        public Corner startCorner { get => m_StartCorner; set => m_StartCorner = value; }
        public Axis startAxis { get => m_StartAxis; set => m_StartAxis = value; }
        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public Constraint constraint { get => m_Constraint; set => m_Constraint = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }

        // Columns and rows for n cells at the current width.
        void Grid(int n, out int cols, out int rows)
        {
            if (m_Constraint == Constraint.FixedColumnCount)
            {
                cols = Mathf.Max(1, m_ConstraintCount);
                rows = Mathf.Max(1, Mathf.CeilToInt(n / (float)cols));
            }
            else if (m_Constraint == Constraint.FixedRowCount)
            {
                rows = Mathf.Max(1, m_ConstraintCount);
                cols = Mathf.Max(1, Mathf.CeilToInt(n / (float)rows));
            }
            else
            {
                float width = rectTransform.rect.size.x;
                cols = Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
                cols = Mathf.Min(cols, Mathf.Max(1, n));
                rows = Mathf.Max(1, Mathf.CeilToInt(n / (float)cols));
            }
        }

        internal override Vector3 Totals(int axis)
        {
            int n = rectChildren.Count;
            if (axis == 0)
            {
                int minCols = m_Constraint == Constraint.FixedColumnCount ? Mathf.Max(1, m_ConstraintCount)
                    : m_Constraint == Constraint.FixedRowCount ? Mathf.Max(1, Mathf.CeilToInt(n / (float)Mathf.Max(1, m_ConstraintCount))) : 1;
                int prefCols = m_Constraint == Constraint.Flexible ? Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(n))) : minCols;
                float min = padding.horizontal + (m_CellSize.x + m_Spacing.x) * minCols - m_Spacing.x;
                float pref = padding.horizontal + (m_CellSize.x + m_Spacing.x) * prefCols - m_Spacing.x;
                return new Vector3(min, Mathf.Max(min, pref), -1f);
            }
            // With no children Grid still gives one row, so an empty grid here reports one cell's
            // height plus padding; Unity counts zero rows and reports the vertical padding less
            // one spacing.
            Grid(n, out _, out int rows);
            float h = padding.vertical + (m_CellSize.y + m_Spacing.y) * rows - m_Spacing.y;
            return new Vector3(h, h, -1f);
        }

        internal override void Arrange(int axis, bool force)
        {
            var children = rectChildren;
            int n = children.Count;
            Grid(n, out int cols, out int rows);
            int cornerX = (int)m_StartCorner % 2, cornerY = (int)m_StartCorner / 2;
            float cell = axis == 0 ? m_CellSize.x : m_CellSize.y;
            float gap = axis == 0 ? m_Spacing.x : m_Spacing.y;
            int count = axis == 0 ? cols : rows;
            float start = GetStartOffset(axis, cell * count + gap * (count - 1));
            for (int i = 0; i < n; i++)
            {
                int x, y;
                if (m_StartAxis == Axis.Horizontal) { x = i % cols; y = i / cols; }
                else { x = i / rows; y = i % rows; }
                if (cornerX == 1) x = cols - 1 - x;
                if (cornerY == 1) y = rows - 1 - y;
                int index = axis == 0 ? x : y;
                SetChildAlongAxis(children[i], axis, start + (cell + gap) * index, cell, force);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        [SerializeField] FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] FitMode m_VerticalFit = FitMode.Unconstrained;

        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }

        internal void Fit(int axis, bool force)
        {
            FitMode mode = axis == 0 ? m_HorizontalFit : m_VerticalFit;
            if (mode == FitMode.Unconstrained) return;
            var rt = EnsureRectTransform();
            float size = mode == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            if (!force && Mathf.Abs(LayoutGroup.Size(rt.rect.size, axis) - size) < 1e-3f) return;
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None = 0, WidthControlsHeight = 1, HeightControlsWidth = 2, FitInParent = 3, EnvelopeParent = 4 }

        [SerializeField] AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] float m_AspectRatio = 1f;

        public AspectMode aspectMode { get => m_AspectMode; set { m_AspectMode = value; Fit(true); } }
        public float aspectRatio { get => m_AspectRatio; set { m_AspectRatio = value; Fit(true); } }

        protected override void OnEnable()
        {
            base.OnEnable();
            Fit(true);
        }

        internal void Fit(bool force)
        {
            if (m_AspectMode == AspectMode.None || m_AspectRatio <= 0f) return;
            var rt = EnsureRectTransform();
            Vector2 size = rt.rect.size;
            switch (m_AspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    if (force || Mathf.Abs(size.y - size.x / m_AspectRatio) > 1e-3f)
                        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.x / m_AspectRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    if (force || Mathf.Abs(size.x - size.y * m_AspectRatio) > 1e-3f)
                        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.y * m_AspectRatio);
                    break;
                default:
                {
                    // Stretched over the parent and sized to fit inside it or to cover it.
                    Vector2 parentSize = rt.parent is RectTransform p ? p.rect.size : RectTransform.ScreenSize();
                    Vector2 fitted = new Vector2(parentSize.x, parentSize.x / m_AspectRatio);
                    bool tooTall = fitted.y > parentSize.y;
                    if (m_AspectMode == AspectMode.FitInParent ? tooTall : !tooTall)
                        fitted = new Vector2(parentSize.y * m_AspectRatio, parentSize.y);
                    Vector2 delta = fitted - parentSize;
                    if (!force && rt.anchorMin == Vector2.zero && rt.anchorMax == Vector2.one &&
                        rt.anchoredPosition == Vector2.zero && rt.sizeDelta == delta) return;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = delta;
                    break;
                }
            }
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => Rebuild(layoutRoot, true);

        /// <summary>
        /// Does nothing in this stub; in Unity it queues the nearest layout root above rect to be
        /// rebuilt before the canvas next renders.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }

        // Widths first, top-down (fitters, then groups placing their children), then heights, which may
        // depend on the widths (wrapped text).
        internal static void Rebuild(RectTransform root, bool force)
        {
            if (root == null || !root.gameObject.activeInHierarchy) return;
            var nodes = new List<Component>();
            Collect(root, nodes);
            if (nodes.Count == 0) return;
            try
            {
                for (int axis = 0; axis < 2; axis++)
                {
                    // Sizes along an axis are measured once per pass.
                    LayoutUtility.BeginMemo();
                    foreach (var c in nodes)
                    {
                        if (c == null || !((Behaviour)c).isActiveAndEnabled) continue;
                        if (c is ContentSizeFitter f) f.Fit(axis, force);
                        else if (c is AspectRatioFitter a) a.Fit(force);
                        else if (c is LayoutGroup g) g.Arrange(axis, force);
                    }
                }
            }
            finally { LayoutUtility.EndMemo(); }
        }

        static void Collect(Transform t, List<Component> nodes)
        {
            var go = t.gameObject;
            var fitter = go.GetComponent<ContentSizeFitter>();
            if (fitter != null) nodes.Add(fitter);
            var aspect = go.GetComponent<AspectRatioFitter>();
            if (aspect != null) nodes.Add(aspect);
            var group = go.GetComponent<LayoutGroup>();
            if (group != null) nodes.Add(group);
            int n = t.childCount;
            for (int i = 0; i < n; i++)
            {
                var child = t.GetChild(i);
                if (child.gameObject.activeSelf) Collect(child, nodes);
            }
        }
    }

    // The layout sizes of an object from its ILayoutElement components: the highest priority that gives a
    // value (not negative) wins, and among equal priorities the largest value.
    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);

        public static float GetMinWidth(RectTransform rect) => Measure(rect, 0);
        public static float GetMinHeight(RectTransform rect) => Measure(rect, 3);
        public static float GetFlexibleWidth(RectTransform rect) => Measure(rect, 2);
        public static float GetFlexibleHeight(RectTransform rect) => Measure(rect, 5);
        public static float GetPreferredWidth(RectTransform rect) => Measure(rect, 1);
        public static float GetPreferredHeight(RectTransform rect) => Measure(rect, 4);

        static readonly Func<ILayoutElement, float>[] Properties =
        {
            e => e.minWidth, e => e.preferredWidth, e => e.flexibleWidth,
            e => e.minHeight, e => e.preferredHeight, e => e.flexibleHeight
        };

        // While the layout runs, each measurement is taken once per axis pass.
        static Dictionary<(RectTransform, int), float> memo;
        static Dictionary<(LayoutGroup, int), Vector3> groupMemo;

        internal static void BeginMemo()
        {
            memo = new Dictionary<(RectTransform, int), float>();
            groupMemo = new Dictionary<(LayoutGroup, int), Vector3>();
        }

        internal static void EndMemo() { memo = null; groupMemo = null; }

        internal static Vector3 MemoTotals(LayoutGroup group, int axis)
        {
            if (groupMemo == null) return group.Totals(axis);
            if (!groupMemo.TryGetValue((group, axis), out var v)) groupMemo[(group, axis)] = v = group.Totals(axis);
            return v;
        }

        // kind: 0..2 min, preferred, flexible width; 3..5 the same for height. Preferred is at least min.
        static float Measure(RectTransform rect, int kind)
        {
            if (rect == null) return 0f;
            if (memo != null && memo.TryGetValue((rect, kind), out float known)) return known;
            float v = GetLayoutProperty(rect, Properties[kind], 0f);
            if (kind == 1 || kind == 4) v = Mathf.Max(GetLayoutProperty(rect, Properties[kind - 1], 0f), v);
            if (memo != null) memo[(rect, kind)] = v;
            return v;
        }

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) =>
            GetLayoutProperty(rect, property, defaultValue, out _);

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null) return 0f;
            float value = defaultValue;
            int priority = int.MinValue;
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                int p = e.layoutPriority;
                if (p < priority) continue;
                float v = property(e);
                if (v < 0f) continue;
                if (p > priority) { value = v; priority = p; source = e; }
                else if (v > value) { value = v; source = e; }
            }
            return value;
        }
    }
}
