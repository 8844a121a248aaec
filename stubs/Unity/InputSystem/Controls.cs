// Stand-in for the Unity engine (not Unity's code): Input System controls, written from the game's calls.
using UnityStandIn;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl() { }
    }

    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;
        public override float ReadValue() => value;
    }

    // A button's state per frame. A change made between frames belongs to the next frame, one made during a
    // frame to that frame: wasPressedThisFrame / wasReleasedThisFrame hold for exactly that frame.
    public class ButtonControl : AxisControl
    {
        bool before, after;   // the state before `frame`, and from `frame` on
        int frame = int.MinValue;
        bool pressedIn, releasedIn;

        internal bool latest => after;

        internal void Set(bool down)
        {
            int f = Engine.InFrame ? Time.frameCount : Time.frameCount + 1;
            if (f != frame)
            {
                before = after;
                frame = f;
                pressedIn = releasedIn = false;
            }
            if (down == after) return;
            after = down;
            if (down) pressedIn = true;
            else releasedIn = true;
        }

        internal void Clear()
        {
            before = after = pressedIn = releasedIn = false;
            frame = int.MinValue;
        }

        public bool isPressed => Time.frameCount >= frame ? after : before;
        public bool wasPressedThisFrame => Time.frameCount == frame && pressedIn;
        public bool wasReleasedThisFrame => Time.frameCount == frame && releasedIn;
        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() => value;
    }

    public class IntegerControl : InputControl<int>
    {
        internal int value;
        public override int ReadValue() => value;
    }

    public class TouchPressControl : ButtonControl { }

    public class TouchControl : InputControl
    {
        public TouchPressControl press { get; } = new TouchPressControl();
        public Vector2Control position { get; } = new Vector2Control();
        public IntegerControl touchId { get; } = new IntegerControl();
    }
}
