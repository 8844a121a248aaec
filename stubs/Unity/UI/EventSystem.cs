// Stand-in for the Unity engine (not Unity's code): UnityEngine.EventSystems EventSystem, its pointer input and raycasts, written from the game's calls.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    // Base of the uGUI components: the lifecycle messages are protected virtual so that the components
    // can extend them. Adding one to an object with a plain Transform gives the object a RectTransform.
    public abstract class UIBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Unity's own UIBehaviour.Awake is empty and adds no RectTransform.
        /// </summary>
        protected virtual void Awake() { if (NeedsRectTransform) EnsureRectTransform(); }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive() => isActiveAndEnabled;

        internal virtual bool NeedsRectTransform => true;

        internal RectTransform EnsureRectTransform()
        {
            if (transform is RectTransform rt) return rt;
            return gameObject.AddComponent<RectTransform>();
        }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();

        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                return systems.Count > 0 ? systems[0] : null;
            }
            set
            {
                // A system that is not registered is ignored silently here, while Unity logs an
                // error when current is set to an unknown EventSystem.
                int i = systems.IndexOf(value);
                if (i <= 0) return;
                systems.RemoveAt(i);
                systems.Insert(0, value);
            }
        }

        [SerializeField] int m_DragThreshold = 10;

        GameObject m_CurrentSelected;
        bool m_SelectionGuard;

        public int pixelDragThreshold { get => m_DragThreshold; set => m_DragThreshold = value; }
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_SelectionGuard;

        internal override bool NeedsRectTransform => false;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_SelectionGuard = false; }
        }

        /// <summary>
        /// Hits come from every active root canvas whether or not it has a GraphicRaycaster, and
        /// physics raycasters are never consulted. In Unity only enabled raycaster components add
        /// results.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            UIRaycast.Cast(eventData.position, raycastResults);
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        /// <summary>
        /// The pointerId argument is ignored, and a fresh raycast is made at the mouse position.
        /// Unity instead asks the current input module whether that pointer's last raycast was over
        /// an object.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            var mouse = Mouse.current;
            if (mouse == null) return false;
            var hits = new List<RaycastResult>();
            UIRaycast.Cast(mouse.position.ReadValue(), hits);
            return hits.Count > 0;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            systems.Add(this);
        }

        protected override void OnDisable()
        {
            ReleasePointers();
            systems.Remove(this);
            base.OnDisable();
        }

        // ---- pointer input: what uGUI's input module does with the mouse ----

        PointerEventData leftData, rightData;
        readonly List<RaycastResult> hits = new List<RaycastResult>();
        bool havePosition;
        Vector2 lastPosition;

        protected virtual void Update()
        {
            if (current != this) return;
            var mouse = Mouse.current;
            if (mouse == null) return;
            if (leftData == null)
            {
                leftData = new PointerEventData(this) { pointerId = -1, button = PointerEventData.InputButton.Left };
                rightData = new PointerEventData(this) { pointerId = -2, button = PointerEventData.InputButton.Right };
            }

            Vector2 pos = mouse.position.ReadValue();
            Vector2 scroll = mouse.scroll.ReadValue();
            var left = mouse.leftButton;
            var right = mouse.rightButton;
            bool moved = !havePosition || pos != lastPosition;
            var entered = leftData.pointerEnter;
            bool hoverLost = (object)entered != null && (entered == null || !entered.activeInHierarchy);
            bool busy = moved || hoverLost || scroll != Vector2.zero
                        || left.isPressed || left.wasPressedThisFrame || left.wasReleasedThisFrame
                        || right.isPressed || right.wasPressedThisFrame || right.wasReleasedThisFrame;
            if (!busy) return;

            RaycastResult hit = default;
            hits.Clear();
            UIRaycast.Cast(pos, hits);
            if (hits.Count > 0) hit = hits[0];

            foreach (var data in new[] { leftData, rightData })
            {
                data.delta = havePosition ? pos - data.position : Vector2.zero;
                data.position = pos;
                data.scrollDelta = Vector2.zero;
                data.pointerCurrentRaycast = hit;
            }
            havePosition = true;
            lastPosition = pos;

            GameObject over = hit.gameObject;
            ProcessButton(leftData, over, left.wasPressedThisFrame, left.wasReleasedThisFrame);
            HandleEnterExit(leftData, over);
            ProcessDrag(leftData);
            // Only the left and right buttons are processed, so the middle button never gets
            // press, click or drag events here, unlike Unity's input modules.
            ProcessButton(rightData, over, right.wasPressedThisFrame, right.wasReleasedThisFrame);
            ProcessDrag(rightData);

            if (scroll != Vector2.zero)
            {
                leftData.scrollDelta = scroll;
                ExecuteEvents.ExecuteHierarchy(ExecuteEvents.GetEventHandler<IScrollHandler>(over), leftData, ExecuteEvents.scrollHandler);
            }
        }

        void ProcessButton(PointerEventData data, GameObject over, bool pressed, bool released)
        {
            if (pressed)
            {
                data.eligibleForClick = true;
                data.delta = Vector2.zero;
                data.dragging = false;
                data.useDragThreshold = true;
                data.pressPosition = data.position;
                data.pointerPressRaycast = data.pointerCurrentRaycast;

                DeselectIfSelectionChanged(over, data);

                GameObject newPressed = ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerDownHandler);
                if (newPressed == null) newPressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);

                float time = Time.unscaledTime;
                if (newPressed == data.lastPress && newPressed != null)
                {
                    data.clickCount = time - data.clickTime < 0.3f ? data.clickCount + 1 : 1;
                }
                else data.clickCount = 1;
                data.clickTime = time;

                data.pointerPress = newPressed;
                data.rawPointerPress = over;
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
                if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
            }

            if (released)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (data.pointerPress != null && data.pointerPress == clickHandler && data.eligibleForClick)
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
                else if (data.pointerDrag != null && data.dragging)
                    ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.dropHandler);

                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;

                if (data.pointerDrag != null && data.dragging)
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
                data.dragging = false;
                data.pointerDrag = null;
            }
        }

        void ProcessDrag(PointerEventData data)
        {
            if (data.pointerDrag == null || !data.IsPointerMoving()) return;
            if (!data.dragging && (!data.useDragThreshold ||
                (data.pressPosition - data.position).sqrMagnitude >= (float)m_DragThreshold * m_DragThreshold))
            {
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
            }
            if (!data.dragging) return;
            if (data.pointerPress != data.pointerDrag)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
            }
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
        }

        void DeselectIfSelectionChanged(GameObject over, BaseEventData data)
        {
            GameObject selectable = ExecuteEvents.GetEventHandler<ISelectHandler>(over);
            if (selectable != m_CurrentSelected) SetSelectedGameObject(null, data);
        }

        // Exit goes to the old object and its parents up to the first one shared with the new object;
        // enter goes to the new object and its parents up to that same point.
        void HandleEnterExit(PointerEventData data, GameObject target)
        {
            if (target == null || data.pointerEnter == null)
            {
                foreach (var h in data.hovered.ToArray()) ExecuteEvents.Execute(h, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Clear();
                if (target == null) { data.pointerEnter = null; return; }
            }
            if (data.pointerEnter == target) return;

            Transform common = CommonRoot(data.pointerEnter, target);
            if (data.pointerEnter != null)
            {
                for (Transform t = data.pointerEnter.transform; t != null && t != common; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    data.hovered.Remove(t.gameObject);
                }
            }
            data.pointerEnter = target;
            for (Transform t = target.transform; t != null && t != common; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                data.hovered.Add(t.gameObject);
            }
        }

        static Transform CommonRoot(GameObject a, GameObject b)
        {
            if (a == null || b == null) return null;
            for (Transform x = a.transform; x != null; x = x.parent)
                for (Transform y = b.transform; y != null; y = y.parent)
                    if (x == y) return x;
            return null;
        }

        void ReleasePointers()
        {
            if (leftData == null) return;
            foreach (var data in new[] { leftData, rightData })
            {
                if (data.pointerPress != null) ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                if (data.pointerDrag != null && data.dragging) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
                data.pointerPress = null;
                data.pointerDrag = null;
                data.dragging = false;
                data.eligibleForClick = false;
            }
            HandleEnterExit(leftData, null);
        }
    }

    // The graphic raycast behind EventSystem.RaycastAll: one walk down each root canvas, in draw order,
    // carrying the world transform, the rect, the sorting order, canvas-group blocking and mask clipping.
    internal static class UIRaycast
    {
        struct Affine
        {
            public Vector3 c0, c1, c2, t;

            // A zero z scale (a Vector2 assigned to localScale) keeps the plane usable: it only flattens depth.
            public static Affine TRS(Vector3 pos, Quaternion rot, Vector3 scale)
            {
                if (scale.z == 0f) scale.z = 1f;
                bool noRot = rot.x == 0f && rot.y == 0f && rot.z == 0f;
                return new Affine
                {
                    c0 = noRot ? new Vector3(scale.x, 0f, 0f) : rot * new Vector3(scale.x, 0f, 0f),
                    c1 = noRot ? new Vector3(0f, scale.y, 0f) : rot * new Vector3(0f, scale.y, 0f),
                    c2 = noRot ? new Vector3(0f, 0f, scale.z) : rot * new Vector3(0f, 0f, scale.z),
                    t = pos
                };
            }

            public Vector3 Vector(Vector3 v) => c0 * v.x + c1 * v.y + c2 * v.z;
            public Vector3 Point(Vector3 p) => Vector(p) + t;

            public Affine Then(Affine child) => new Affine
            {
                c0 = Vector(child.c0), c1 = Vector(child.c1), c2 = Vector(child.c2), t = Point(child.t)
            };

            // Solves M x = v; false when the matrix is singular (a zero scale).
            public bool Solve(Vector3 v, out Vector3 x)
            {
                Vector3 r0 = Vector3.Cross(c1, c2);
                float det = Vector3.Dot(c0, r0);
                x = Vector3.zero;
                if (Mathf.Abs(det) < 1e-20f) return false;
                Vector3 r1 = Vector3.Cross(c2, c0), r2 = Vector3.Cross(c0, c1);
                x = new Vector3(Vector3.Dot(r0, v), Vector3.Dot(r1, v), Vector3.Dot(r2, v)) / det;
                return true;
            }
        }

        struct Ray3 { public Vector3 origin, dir; }

        // Overlay canvases are in front of camera and world-space ones, then the higher sorting order,
        // then whatever is drawn later.
        struct Hit { public int tier, order, draw; public RaycastResult result; }

        static readonly List<Hit> found = new List<Hit>();
        static int drawIndex;

        public static void Cast(Vector2 screen, List<RaycastResult> results)
        {
            found.Clear();
            drawIndex = 0;
            var roots = new List<Canvas>();
            Canvas.Enabled.RemoveAll(c => c == null);
            foreach (var c in Canvas.Enabled)
                if (c != null && c.isActiveAndEnabled && c.isRootCanvas) roots.Add(c);
            roots.Sort((a, b) => a.sortingOrder != b.sortingOrder ? a.sortingOrder.CompareTo(b.sortingOrder)
                                                                : ComparePaths(a.transform, b.transform));
            foreach (var canvas in roots) CastCanvas(canvas, screen);

            found.Sort((a, b) => a.tier != b.tier ? a.tier.CompareTo(b.tier)
                                : a.order != b.order ? b.order.CompareTo(a.order) : b.draw.CompareTo(a.draw));
            for (int i = 0; i < found.Count; i++)
            {
                var r = found[i].result;
                r.index = results.Count;
                results.Add(r);
            }
            found.Clear();
        }

        static void CastCanvas(Canvas canvas, Vector2 screen)
        {
            var rt = canvas.transform as RectTransform;
            if (rt == null) return;
            Ray3 ray;
            Camera cam = null;
            Affine world;
            if (canvas.renderMode == RenderMode.WorldSpace)
            {
                cam = canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
                if (cam == null) return;
                Vector3 o = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, cam.nearClipPlane));
                Vector3 f = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, cam.nearClipPlane + 1f));
                ray = new Ray3 { origin = o, dir = f - o };
                world = WorldOf(rt);
            }
            else
            {
                ray = new Ray3 { origin = new Vector3(screen.x, screen.y, -100f), dir = new Vector3(0f, 0f, 1f) };
                float s = Mathf.Max(1e-4f, canvas.scaleFactor);
                Vector2 size = RectTransform.ScreenSize();
                world = Affine.TRS(new Vector3(rt.pivot.x * size.x, rt.pivot.y * size.y, 0f), Quaternion.identity, new Vector3(s, s, s));
            }
            var state = new State
            {
                tier = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? 0 : 1,
                order = canvas.sortingOrder, ray = ray, camera = cam, screen = screen,
                module = canvas.GetComponent<GraphicRaycaster>()
            };
            Visit(rt, world, rt.rect, true, state, true);
        }

        struct State
        {
            public int tier, order;
            public bool blocked, clipped;
            public Ray3 ray;
            public Camera camera;
            public Vector2 screen;
            public BaseRaycaster module;
        }

        static void Visit(Transform node, Affine world, Rect rect, bool isRect, State state, bool isRoot)
        {
            int draw = drawIndex++;
            var go = node.gameObject;

            var canvas = go.GetComponent<Canvas>();
            if (canvas != null)
            {
                if (!canvas.enabled) return;
                if (!isRoot && canvas.overrideSorting) state.order = canvas.sortingOrder;
                var raycaster = go.GetComponent<GraphicRaycaster>();
                if (raycaster != null) state.module = raycaster;
            }

            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled)
                state.blocked = group.ignoreParentGroups ? !group.blocksRaycasts : state.blocked || !group.blocksRaycasts;

            Vector3 local = default;
            bool inside = false, tested = false;
            if (isRect)
            {
                var mask = go.GetComponent<Mask>();
                var mask2D = go.GetComponent<RectMask2D>();
                if (mask != null && mask.MaskEnabled() || mask2D != null && mask2D.IsActive())
                {
                    inside = HitLocal(world, rect, state.ray, out local);
                    tested = true;
                    if (!inside) state.clipped = true;
                }

                var graphic = go.GetComponent<Graphic>();
                // Only the rect is tested here. Unity's Graphic.Raycast also consults
                // ICanvasRaycastFilter components such as an Image's alpha hit threshold, and
                // GraphicRaycaster skips graphics facing away from the camera by default.
                if (graphic != null && graphic.enabled && graphic.raycastTarget && !state.blocked && !state.clipped)
                {
                    if (!tested) inside = HitLocal(world, rect, state.ray, out local);
                    if (inside)
                    {
                        Vector3 wp = world.Point(local);
                        found.Add(new Hit
                        {
                            tier = state.tier, order = state.order, draw = draw,
                            result = new RaycastResult
                            {
                                gameObject = go, module = state.module, depth = draw, sortingOrder = state.order,
                                distance = (wp - state.ray.origin).magnitude, worldPosition = wp,
                                worldNormal = -world.c2.normalized, screenPosition = state.screen,
                                eventCamera = state.camera
                            }
                        });
                    }
                }
            }

            int n = node.childCount;
            for (int i = 0; i < n; i++)
            {
                Transform child = node.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                if (child is RectTransform rc)
                {
                    Rect cr;
                    Vector3 pos;
                    if (isRect)
                    {
                        Vector2 ps = rect.size, aMin = rc.anchorMin, aMax = rc.anchorMax, pv = rc.pivot, sd = rc.sizeDelta, ap = rc.anchoredPosition;
                        var size = new Vector2(ps.x * (aMax.x - aMin.x) + sd.x, ps.y * (aMax.y - aMin.y) + sd.y);
                        cr = new Rect(-pv.x * size.x, -pv.y * size.y, size.x, size.y);
                        pos = new Vector3(rect.xMin + ps.x * (aMin.x + (aMax.x - aMin.x) * pv.x) + ap.x,
                                          rect.yMin + ps.y * (aMin.y + (aMax.y - aMin.y) * pv.y) + ap.y,
                                          rc.anchoredPosition3D.z);
                    }
                    else
                    {
                        cr = rc.rect;
                        pos = rc.localPosition;
                    }
                    Visit(rc, world.Then(Affine.TRS(pos, rc.localRotation, rc.localScale)), cr, true, state, false);
                }
                else
                {
                    Visit(child, world.Then(Affine.TRS(child.localPosition, child.localRotation, child.localScale)), default, false, state, false);
                }
            }
        }

        // Where the ray meets the element's plane, in its local space, and whether that is inside its rect.
        static bool HitLocal(Affine world, Rect rect, Ray3 ray, out Vector3 local)
        {
            local = default;
            if (!world.Solve(ray.origin - world.t, out Vector3 o) || !world.Solve(ray.dir, out Vector3 d)) return false;
            if (Mathf.Abs(d.z) < 1e-12f) return false;
            float k = -o.z / d.z;
            local = new Vector3(o.x + d.x * k, o.y + d.y * k, 0f);
            return local.x >= rect.xMin && local.x <= rect.xMax && local.y >= rect.yMin && local.y <= rect.yMax;
        }

        static Affine WorldOf(Transform t)
        {
            Affine a = Affine.TRS(t.localPosition, t.localRotation, t.localScale);
            for (Transform p = t.parent; p != null; p = p.parent)
                a = Affine.TRS(p.localPosition, p.localRotation, p.localScale).Then(a);
            return a;
        }

        // Depth-first order of two objects in the hierarchy.
        static int ComparePaths(Transform a, Transform b)
        {
            var pa = Path(a);
            var pb = Path(b);
            for (int i = 0; i < pa.Count && i < pb.Count; i++)
                if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
            return pa.Count.CompareTo(pb.Count);
        }

        static List<int> Path(Transform t)
        {
            var path = new List<int>();
            for (; t != null; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            return path;
        }
    }
}
