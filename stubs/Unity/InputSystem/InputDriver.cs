// Stand-in for the Unity engine (not Unity's code): the driver that feeds the stand-in Input System (console and tests).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityStandIn
{
    // Sets the state Mouse.current and Keyboard.current report. A change made between frames belongs to the
    // next frame (made during a frame, to that frame). Mouse delta and scroll are taken when a frame starts.
    public static class InputDriver
    {
        internal static readonly Mouse mouse = new Mouse();
        internal static readonly Keyboard keyboard = new Keyboard();

        static Vector2 pointer, lastFramePointer, pendingScroll;
        static readonly Queue<char> pendingText = new Queue<char>();

        static InputDriver()
        {
            Engine.FrameStarted += OnFrameStarted;
        }

        static void OnFrameStarted()
        {
            mouse.delta.value = pointer - lastFramePointer;
            lastFramePointer = pointer;
            mouse.scroll.value = pendingScroll;
            pendingScroll = Vector2.zero;
            while (pendingText.Count > 0) keyboard.RaiseText(pendingText.Dequeue());
        }

        // The pointer position in screen pixels (origin bottom-left, as Unity's).
        public static void SetPointer(Vector2 screenPixels)
        {
            pointer = screenPixels;
            mouse.position.value = screenPixels;
        }

        // The left mouse button.
        public static void SetMouseButton(bool down) => mouse.leftButton.Set(down);

        // 0 left, 1 right, 2 middle.
        public static void SetMouseButton(int button, bool down)
        {
            switch (button)
            {
                case 0: mouse.leftButton.Set(down); break;
                case 1: mouse.rightButton.Set(down); break;
                case 2: mouse.middleButton.Set(down); break;
                default: throw new ArgumentOutOfRangeException(nameof(button));
            }
        }

        // Scroll wheel movement, read through Mouse.current.scroll for one frame.
        public static void Scroll(Vector2 delta)
        {
            if (Engine.InFrame) mouse.scroll.value += delta;
            else pendingScroll += delta;
        }

        public static void SetKey(Key key, bool down)
        {
            if (key == Key.None) return;
            keyboard[key].Set(down);
            keyboard.shiftKey.Set(keyboard[Key.LeftShift].latest || keyboard[Key.RightShift].latest);
            bool any = false;
            foreach (KeyControl k in keyboard.allKeys) any |= k.latest;
            keyboard.anyKey.Set(any);
        }

        // Each character is raised through Keyboard.onTextInput: at once during a frame, else when the next frame starts.
        public static void TypeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (Engine.InFrame)
                foreach (char c in text) keyboard.RaiseText(c);
            else
                foreach (char c in text) pendingText.Enqueue(c);
        }

        // The console's key names: Escape (Esc), Enter (Return), Space, Tab, Backspace, letters A-Z, digits 0-9,
        // Up/Down/Left/Right, and any Key member name; case does not matter. Null when unknown.
        public static Key? KeyFromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string n = name.Trim();
            if (n.Length == 1)
            {
                char c = char.ToUpperInvariant(n[0]);
                if (c >= 'A' && c <= 'Z') return Key.A + (c - 'A');
                if (c >= '1' && c <= '9') return Key.Digit1 + (c - '1');
                if (c == '0') return Key.Digit0;
                if (c == ' ') return Key.Space;
                return null;
            }
            switch (n.ToLowerInvariant())
            {
                case "esc": return Key.Escape;
                case "return": return Key.Enter;
                case "up": return Key.UpArrow;
                case "down": return Key.DownArrow;
                case "left": return Key.LeftArrow;
                case "right": return Key.RightArrow;
                case "shift": return Key.LeftShift;
                case "ctrl": case "control": return Key.LeftCtrl;
                case "alt": return Key.LeftAlt;
                case "none": return null;
            }
            if (!char.IsLetter(n[0])) return null;
            if (Enum.TryParse(n, true, out Key key) && Enum.IsDefined(typeof(Key), key)) return key;
            return null;
        }

        // For tests: everything released, the pointer at (0, 0), no queued scroll or text.
        public static void Reset()
        {
            pointer = lastFramePointer = pendingScroll = Vector2.zero;
            pendingText.Clear();
            mouse.position.value = mouse.delta.value = mouse.scroll.value = Vector2.zero;
            mouse.leftButton.Clear();
            mouse.rightButton.Clear();
            mouse.middleButton.Clear();
            foreach (KeyControl k in keyboard.allKeys) k.Clear();
            keyboard.shiftKey.Clear();
            keyboard.anyKey.Clear();
        }
    }
}
