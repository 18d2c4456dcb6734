/*
 * Stand-in for Unity's Input System package (UnityEngine.InputSystem): one keyboard and one mouse,
 * always present, whose controls the frame loop sets from the host's queued input. A button or key
 * counts as pressed in the frame it was pressed in only; the mouse position is in screen space
 * (bottom-left origin) and the scroll holds this frame's wheel movement.
 */
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new();
        public static Keyboard current { get; } = new();
        public KeyControl this[Key key] => keys.TryGetValue(key, out var c) ? c : keys[key] = new KeyControl();
    }

    public class Mouse
    {
        public static Mouse current { get; } = new();
        public Vector2Control position { get; } = new();
        public Vector2Control scroll { get; } = new();
        public ButtonControl leftButton { get; } = new();
    }

    /// <summary>The engine's numbering; A..Z and Digit1..Digit9, Digit0 are contiguous.</summary>
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Minus = 13,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1 = 41, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        Escape = 60, Backspace = 65, NumpadEnter = 77,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        /// <summary>The frame the button was last pressed in (0 = never).</summary>
        internal int pressedFrame;
        public bool wasPressedThisFrame => pressedFrame != 0 && pressedFrame == Time.frameCount;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}
