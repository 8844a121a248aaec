// Stand-in for the Unity engine (not Unity's code): uGUI ScrollRect, written from the game's calls.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // Drags and the scroll wheel move the content inside the viewport; Elastic springs back, Clamped stops
    // at the edges, inertia carries a released drag on. Positions are in the viewport's space.
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        /// <summary>
        /// AutoHideAndExpandViewport acts exactly like AutoHide in this stub: the bar is only shown
        /// or hidden and the viewport is never resized, unlike Unity, which widens the viewport
        /// into the space of a hidden bar.
        /// </summary>
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] float m_Elasticity = 0.1f;
        [SerializeField] bool m_Inertia = true;
        [SerializeField] float m_DecelerationRate = 0.135f;
        [SerializeField] float m_ScrollSensitivity = 1f;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] Scrollbar m_HorizontalScrollbar;
        [SerializeField] Scrollbar m_VerticalScrollbar;
        [SerializeField] ScrollbarVisibility m_HorizontalScrollbarVisibility;
        [SerializeField] ScrollbarVisibility m_VerticalScrollbarVisibility;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        [NonSerialized] Vector2 m_Velocity;
        [NonSerialized] bool m_Dragging;
        [NonSerialized] Vector2 m_PointerStartLocalCursor, m_ContentStartPosition, m_PrevPosition;
        [NonSerialized] Bounds2 m_ContentBounds, m_ViewBounds, m_PrevContentBounds, m_PrevViewBounds;

        struct Bounds2
        {
            public Vector2 min, max;
            public Vector2 size => max - min;
            public Vector2 center => (min + max) * 0.5f;
            public bool Same(Bounds2 o) => min == o.min && max == o.max;
        }

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float elasticity { get => m_Elasticity; set => m_Elasticity = value; }
        public bool inertia { get => m_Inertia; set => m_Inertia = value; }
        public float decelerationRate { get => m_DecelerationRate; set => m_DecelerationRate = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get => m_HorizontalScrollbarVisibility; set => m_HorizontalScrollbarVisibility = value; }
        public ScrollbarVisibility verticalScrollbarVisibility { get => m_VerticalScrollbarVisibility; set => m_VerticalScrollbarVisibility = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged ??= new ScrollRectEvent(); set => m_OnValueChanged = value; }
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }

        public Scrollbar horizontalScrollbar
        {
            get => m_HorizontalScrollbar;
            set
            {
                if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
                m_HorizontalScrollbar = value;
                if (m_HorizontalScrollbar != null && isActiveAndEnabled) m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            }
        }

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set
            {
                if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                m_VerticalScrollbar = value;
                if (m_VerticalScrollbar != null && isActiveAndEnabled) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)EnsureRectTransform();

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }

        public float horizontalNormalizedPosition
        {
            get => GetNormalizedPosition(0);
            set => SetNormalizedPosition(value, 0);
        }

        public float verticalNormalizedPosition
        {
            get => GetNormalizedPosition(1);
            set => SetNormalizedPosition(value, 1);
        }

        void SetHorizontalNormalizedPosition(float value) => SetNormalizedPosition(value, 0);
        void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        static float Axis(Vector2 v, int axis) => axis == 0 ? v.x : v.y;
        static Vector2 WithAxis(Vector2 v, int axis, float value) { if (axis == 0) v.x = value; else v.y = value; return v; }

        float GetNormalizedPosition(int axis)
        {
            UpdateBounds();
            float contentSize = Axis(m_ContentBounds.size, axis), viewSize = Axis(m_ViewBounds.size, axis);
            float viewMin = Axis(m_ViewBounds.min, axis), contentMin = Axis(m_ContentBounds.min, axis);
            if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize)) return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null) return;
            UpdateBounds();
            float hidden = Axis(m_ContentBounds.size, axis) - Axis(m_ViewBounds.size, axis);
            float contentBoundsMin = Axis(m_ViewBounds.min, axis) - value * hidden;
            float offset = contentBoundsMin - Axis(m_ContentBounds.min, axis);
            if (Mathf.Abs(offset) <= 0.01f) return;
            Vector2 pos = m_Content.anchoredPosition;
            m_Content.anchoredPosition = WithAxis(pos, axis, Axis(pos, axis) + offset);
            m_Velocity = WithAxis(m_Velocity, axis, 0f);
            UpdateBounds();
        }

        public virtual void StopMovement() => m_Velocity = Vector2.zero;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
        }

        protected override void OnDisable()
        {
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            m_Dragging = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null) return;
            UpdateBounds();
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            Vector2 position = m_Content.anchoredPosition + delta * m_ScrollSensitivity;
            if (m_MovementType == MovementType.Clamped) position += CalculateOffset(position - m_Content.anchoredPosition);
            SetContentAnchoredPosition(position);
            UpdateBounds();
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            UpdateBounds();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            UpdateBounds();
            Vector2 position = m_ContentStartPosition + (local - m_PointerStartLocalCursor);
            Vector2 offset = CalculateOffset(position - m_Content.anchoredPosition);
            position += offset;
            if (m_MovementType == MovementType.Elastic)
            {
                if (offset.x != 0f) position.x -= RubberDelta(offset.x, m_ViewBounds.size.x);
                if (offset.y != 0f) position.y -= RubberDelta(offset.y, m_ViewBounds.size.y);
            }
            SetContentAnchoredPosition(position);
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!m_Horizontal) position.x = m_Content.anchoredPosition.x;
            if (!m_Vertical) position.y = m_Content.anchoredPosition.y;
            if (position != m_Content.anchoredPosition)
            {
                m_Content.anchoredPosition = position;
                UpdateBounds();
            }
        }

        protected virtual void LateUpdate()
        {
            if (m_Content == null) return;
            // Bounds are measured from the rects as they stand, with no layout rebuild first, here
            // and in SetNormalizedPosition; Unity's ScrollRect forces a canvas update before
            // measuring when layout has not yet been rebuilt this frame.
            UpdateBounds();
            float dt = Time.unscaledDeltaTime;
            Vector2 offset = CalculateOffset(Vector2.zero);
            if (!m_Dragging && (offset != Vector2.zero || m_Velocity != Vector2.zero) && dt > 0f)
            {
                Vector2 position = m_Content.anchoredPosition;
                for (int axis = 0; axis < 2; axis++)
                {
                    float off = Axis(offset, axis), vel = Axis(m_Velocity, axis), pos = Axis(position, axis);
                    if (m_MovementType == MovementType.Elastic && off != 0f)
                    {
                        pos = Mathf.SmoothDamp(pos, pos + off, ref vel, m_Elasticity, float.PositiveInfinity, dt);
                        if (Mathf.Abs(vel) < 1f) vel = 0f;
                    }
                    else if (m_Inertia)
                    {
                        vel *= Mathf.Pow(m_DecelerationRate, dt);
                        if (Mathf.Abs(vel) < 1f) vel = 0f;
                        pos += vel * dt;
                    }
                    else vel = 0f;
                    position = WithAxis(position, axis, pos);
                    m_Velocity = WithAxis(m_Velocity, axis, vel);
                }
                if (m_MovementType == MovementType.Clamped)
                {
                    offset = CalculateOffset(position - m_Content.anchoredPosition);
                    position += offset;
                }
                SetContentAnchoredPosition(position);
            }

            if (m_Dragging && m_Inertia && dt > 0f)
            {
                Vector2 newVelocity = (m_Content.anchoredPosition - m_PrevPosition) / dt;
                m_Velocity = Vector2.Lerp(m_Velocity, newVelocity, dt * 10f);
            }

            if (!m_ViewBounds.Same(m_PrevViewBounds) || !m_ContentBounds.Same(m_PrevContentBounds) || m_Content.anchoredPosition != m_PrevPosition)
            {
                UpdateScrollbars(offset);
                onValueChanged.Invoke(normalizedPosition);
                m_PrevPosition = m_Content.anchoredPosition;
                m_PrevViewBounds = m_ViewBounds;
                m_PrevContentBounds = m_ContentBounds;
            }
        }

        // The bars follow the position; one that is not Permanent shows only while the content overflows.
        void UpdateScrollbars(Vector2 offset)
        {
            if (m_HorizontalScrollbar != null && m_HorizontalScrollbarVisibility != ScrollbarVisibility.Permanent)
            {
                bool needed = m_ContentBounds.size.x > m_ViewBounds.size.x + 0.01f;
                if (m_HorizontalScrollbar.gameObject.activeSelf != needed) m_HorizontalScrollbar.gameObject.SetActive(needed);
            }
            if (m_VerticalScrollbar != null && m_VerticalScrollbarVisibility != ScrollbarVisibility.Permanent)
            {
                bool needed = m_ContentBounds.size.y > m_ViewBounds.size.y + 0.01f;
                if (m_VerticalScrollbar.gameObject.activeSelf != needed) m_VerticalScrollbar.gameObject.SetActive(needed);
            }
            if (m_HorizontalScrollbar != null)
            {
                float cs = m_ContentBounds.size.x;
                m_HorizontalScrollbar.size = cs > 0f ? Mathf.Clamp01((m_ViewBounds.size.x - Mathf.Abs(offset.x)) / cs) : 1f;
                m_HorizontalScrollbar.SetValueWithoutNotify(horizontalNormalizedPosition);
            }
            if (m_VerticalScrollbar != null)
            {
                float cs = m_ContentBounds.size.y;
                m_VerticalScrollbar.size = cs > 0f ? Mathf.Clamp01((m_ViewBounds.size.y - Mathf.Abs(offset.y)) / cs) : 1f;
                m_VerticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
            }
        }

        static float RubberDelta(float overStretching, float viewSize) =>
            (1f - 1f / (Mathf.Abs(overStretching) * 0.55f / Mathf.Max(1e-4f, viewSize) + 1f)) * viewSize * Mathf.Sign(overStretching);

        // The view's rect and the content's rect in the view's space. Content smaller than the view is
        // treated as view-sized, placed by its pivot.
        protected void UpdateBounds()
        {
            var view = viewRect;
            Rect vr = view.rect;
            m_ViewBounds = new Bounds2 { min = vr.min, max = vr.max };
            // With no content, the content bounds copy the view bounds here, whereas Unity's
            // UpdateBounds returns and leaves them as they were.
            if (m_Content == null) { m_ContentBounds = m_ViewBounds; return; }

            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = view.InverseTransformPoint(corners[i]);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            Vector2 size = max - min, center = (min + max) * 0.5f, pivot = m_Content.pivot;
            Vector2 viewSize = m_ViewBounds.size;
            if (size.x < viewSize.x) { center.x -= (viewSize.x - size.x) * (pivot.x - 0.5f); size.x = viewSize.x; }
            if (size.y < viewSize.y) { center.y -= (viewSize.y - size.y) * (pivot.y - 0.5f); size.y = viewSize.y; }
            // This only measures. With Clamped movement, Unity's UpdateBounds also shifts content
            // that has fallen outside the view, for example after the content shrinks, back inside
            // at once; this stub leaves that correction to the next LateUpdate.
            m_ContentBounds = new Bounds2 { min = center - size * 0.5f, max = center + size * 0.5f };
        }

        Vector2 CalculateOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (m_MovementType == MovementType.Unrestricted) return offset;
            Vector2 min = m_ContentBounds.min + delta, max = m_ContentBounds.max + delta;
            if (m_Horizontal)
            {
                float minOffset = m_ViewBounds.min.x - min.x, maxOffset = m_ViewBounds.max.x - max.x;
                if (minOffset < -0.001f) offset.x = minOffset;
                else if (maxOffset > 0.001f) offset.x = maxOffset;
            }
            if (m_Vertical)
            {
                float minOffset = m_ViewBounds.min.y - min.y, maxOffset = m_ViewBounds.max.y - max.y;
                if (maxOffset > 0.001f) offset.y = maxOffset;
                else if (minOffset < -0.001f) offset.y = minOffset;
            }
            return offset;
        }
    }
}
