using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace ElteRel.Input
{
    /// Unified pointer read: mouse, or a direct finger press. For the screen position a live touch (or the
    /// frame it lifts) wins over the mouse; press and hold checks accept either source.
    public static class PointerInput
    {
        /// <summary>
        /// -1 means no touch id is latched, so the next touch of any id counts as a press.
        /// </summary>
        static int lastTouchId = -1;
        // The frame the latched touch began pressing; -1 when there's no pending press. Cleared by ResetTouch.
        static int touchPressFrame = -1;
        // The frame the last touch was released
        static int touchUpFrame = -1;
        // The touchscreen the latch belongs to; a different device clears the latched touch id.
        static Touchscreen lastTouchscreen;
        static Vector2 lastTouchPosition;
        static bool touchDown;

        // The pointer event data is built once per EventSystem instance and RaycastAll fills a shared
        // scratch buffer, so hit-testing doesn't allocate on every call.
        static PointerEventData uiPointer;
        static EventSystem uiPointerOwner;
        static readonly List<RaycastResult> uiHits = new List<RaycastResult>();

        /// Current pointer position in screen space - the held finger, or else the mouse. The finger's
        /// release position still reads as live for the frame it lifts.
        public static bool TryGetScreenPosition(out Vector2 position)
        {
            if (TouchPosition(out position))
                return true;
            if (Mouse.current != null)
            {
                position = Mouse.current.position.ReadValue();
                return true;
            }
            position = default;
            return false;
        }

        /// <summary>
        /// Runs before the first scene loads, so the static touch state starts fresh even when play
        /// mode is entered without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetTouch()
        {
            lastTouchId = -1;
            touchPressFrame = -1;
            lastTouchscreen = null;
            touchDown = false;
            touchUpFrame = -1;
        }

        /// Primary touch position while it's pressed; on the frame the touch lifts, the last position
        /// still counts as current.
        static bool TouchPosition(out Vector2 position)
        {
            var ts = Touchscreen.current;
            if (ts != null && ts.primaryTouch.press.isPressed)
            {
                lastTouchPosition = ts.primaryTouch.position.ReadValue();
                touchDown = true;
                position = lastTouchPosition;
                return true;
            }
            // touchUpFrame is only written here, so the lift frame is seen by IsTouch only if
            // TryGetScreenPosition ran earlier in that frame.
            if (touchDown)
            {
                touchDown = false;
                touchUpFrame = Time.frameCount;
            }
            // The stale touch position is still written out on a false return;
            // TryGetScreenPosition then replaces it with the mouse position or default.
            position = lastTouchPosition;
            return touchUpFrame == Time.frameCount;
        }

        static bool TouchPressedThisFrame()
        {
            var ts = Touchscreen.current;
            // A new or removed touchscreen can't share the old device's touch ids.
            if (ts != lastTouchscreen)
            {
                lastTouchscreen = ts;
                lastTouchId = -1;
            }
            if (ts == null || !ts.primaryTouch.press.isPressed)
            {
                // Lifting the finger clears the id, so a later touch that reuses the same id still
                // registers as a press.
                lastTouchId = -1;
                return false;
            }
            // Latch its answer: PrimaryPressedThisFrame may be called more than once in the same frame
            if (touchPressFrame == Time.frameCount)
                return true;
            // Stay edge-sensitive per touch id: a new id counts as a press, the same id only on its press edge
            int id = ts.primaryTouch.touchId.ReadValue();
            // The same finger still held from an earlier frame has no press edge and must not fire
            // again.
            if (id == lastTouchId && !ts.primaryTouch.press.wasPressedThisFrame)
                return false;
            lastTouchId = id;
            touchPressFrame = Time.frameCount;
            return true;
        }

        /// Whether the touch is what's driving input this frame (for finger-only hints).
        public static bool IsTouch()
            => Touchscreen.current?.primaryTouch.press.isPressed == true
               || touchUpFrame == Time.frameCount;

        /// Whether the player just pressed the left mouse button or a finger just touched down.
        public static bool PrimaryPressedThisFrame()
            => (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
               || TouchPressedThisFrame();

        /// <summary>
        /// Level-sensitive with no latching; true while either the mouse button or a finger is
        /// down.
        /// </summary>
        public static bool PrimaryHeld()
            => (Mouse.current != null && Mouse.current.leftButton.isPressed)
               || (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.isPressed);

        /// Whether the given screen point is over any UI this frame (an EventSystem raycast).
        public static bool IsOverUi(Vector2 screen)
        {
            var es = EventSystem.current;
            if (es == null) return false;
            // The pooled pointer is rebuilt whenever the current EventSystem changes; its position is
            // overwritten every call
            if (uiPointer == null || uiPointerOwner != es)
            {
                uiPointer = new PointerEventData(es);
                uiPointerOwner = es;
            }
            uiPointer.position = screen;
            uiHits.Clear();
            es.RaycastAll(uiPointer, uiHits);
            // Any raycast hit counts, whatever the component under the point is.
            return uiHits.Count > 0;
        }

        /// Cancel/deselect input: right-click or Esc.
        public static bool CancelPressedThisFrame()
            => (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame)
               || (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame);

        /// Esc alone.
        public static bool EscapePressedThisFrame()
            => Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;

        /// <summary>
        /// shiftKey reads either shift key.
        /// </summary>
        public static bool FineAimHeld() => Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
    }
}
