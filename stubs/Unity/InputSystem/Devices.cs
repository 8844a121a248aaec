// Stand-in for the Unity engine (not Unity's code): Input System devices, written from the game's calls.
using System;
using UnityEngine.InputSystem.Controls;
using UnityStandIn;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        internal InputDevice() { }
    }

    public abstract class Pointer : InputDevice
    {
        internal Pointer() { }
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl press { get; protected set; } = new ButtonControl();
    }

    // Always present; its state comes from UnityStandIn.InputDriver. press is the left button.
    public class Mouse : Pointer
    {
        internal Mouse() { press = leftButton; }

        public static Mouse current => InputDriver.mouse;

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    // Always present; its state comes from UnityStandIn.InputDriver.
    public class Keyboard : InputDevice
    {
        readonly KeyControl[] keys;

        internal Keyboard()
        {
            var all = (Key[])Enum.GetValues(typeof(Key));
            keys = new KeyControl[all.Length];
            foreach (Key k in all) keys[(int)k] = new KeyControl();
        }

        public static Keyboard current => InputDriver.keyboard;

        public KeyControl this[Key key] => keys[(int)key];

        internal KeyControl[] allKeys => keys;

        // Pressed while any key is down / while either shift key is down.
        public ButtonControl anyKey { get; } = new ButtonControl();
        public ButtonControl shiftKey { get; } = new ButtonControl();

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl f11Key => this[Key.F11];

        public event Action<char> onTextInput;

        internal void RaiseText(char c) => onTextInput?.Invoke(c);
    }

    // The type exists for the code that reads it; there is no touchscreen, so current is null.
    public class Touchscreen : Pointer
    {
        internal Touchscreen() { }
        public static Touchscreen current => null;
        public TouchControl primaryTouch { get; } = new TouchControl();
    }
}
