/*
 * Stand-in for UnityEngine's player loop, clock and screen. The program playing the host drives
 * the frames (EngineLoop, which the real engine does not have): each frame advances the clock by
 * FrameSeconds, latches the input queued for it, calls Update() of every live behaviour, then runs
 * the GUI passes over their OnGUI(), as the engine does: both found by reflection, private or not.
 * What the last Repaint pass drew is kept instead of pixels.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Game-independent clock; advances FrameSeconds per frame, so runs repeat.</summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float deltaTime => EngineLoop.FrameSeconds;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class EngineLoop
    {
        public const float FrameSeconds = 0.05f;

        /// <summary>One thing one GUI call drew. Kind: "label", "button", "box" or "texture" (Text = texture name).</summary>
        public record Drawn(string Kind, Rect Rect, string Text);

        /// <summary>What the last Repaint pass drew, in drawing order.</summary>
        public static IReadOnlyList<Drawn> LastRepaint { get; private set; } = Array.Empty<Drawn>();

        // Input for the coming frames: keys[0] is pressed in the next frame, keys[1] in the one after.
        static readonly List<List<Key>> keys = new();
        static Vector2 pointer;          // GUI space, top-left origin
        static bool click;
        static float wheel;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        /// <summary>Pressed in the next frame only.</summary>
        public static void Key(Key k) => KeysAt(0).Add(k);

        /// <summary>One key a frame, starting with the next: letters, digits, space and minus.</summary>
        public static void Type(string text)
        {
            var ks = new Key[text.Length];   // all mapped first, so a bad character queues nothing
            for (int i = 0; i < text.Length; i++)
            {
                char c = char.ToLowerInvariant(text[i]);
                ks[i] = c >= 'a' && c <= 'z' ? InputSystem.Key.A + (c - 'a')
                    : c >= '1' && c <= '9' ? InputSystem.Key.Digit1 + (c - '1')
                    : c == '0' ? InputSystem.Key.Digit0 : c == ' ' ? InputSystem.Key.Space
                    : c == '-' ? InputSystem.Key.Minus : throw new ArgumentException($"no key for '{text[i]}'");
            }
            for (int i = 0; i < ks.Length; i++) KeysAt(i).Add(ks[i]);
        }

        /// <summary>Mouse to a GUI point (top-left origin), at once; the input system reports it from the bottom left.</summary>
        public static void Move(float x, float y)
        {
            pointer = new Vector2(x, y);
            Mouse.current.position.value = new Vector2(x, Screen.height - y);
        }

        /// <summary>Moves there; the left button is pressed in the next frame (a GUI MouseDown and MouseUp there).</summary>
        public static void Click(float x, float y) { Move(x, y); click = true; }

        /// <summary>Scroll in the next frame; positive steps scroll down (scroll y negative).</summary>
        public static void Wheel(float steps) => wheel += steps;

        public static void Run(float seconds)
        {
            for (int n = (int)MathF.Round(seconds / FrameSeconds); n > 0; n--) Frame();
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.realtimeSinceStartup = Time.frameCount * FrameSeconds;

            if (keys.Count > 0)
            {
                foreach (var k in keys[0]) Keyboard.current[k].pressedFrame = Time.frameCount;
                keys.RemoveAt(0);
            }
            bool clicked = click; click = false;
            if (clicked) Mouse.current.leftButton.pressedFrame = Time.frameCount;
            Mouse.current.scroll.value = new Vector2(0, -wheel); wheel = 0;

            MonoBehaviour[] all;
            lock (MonoBehaviour.Behaviours) all = MonoBehaviour.Behaviours.ToArray();
            foreach (var b in all) Call(b, "Update");

            Pass(all, EventType.Layout);
            if (clicked) { Pass(all, EventType.MouseDown); Pass(all, EventType.MouseUp); }
            LastRepaint = Pass(all, EventType.Repaint);
        }

        /// <summary>Texts of the UI text components that would show: active, under a canvas, not empty.</summary>
        public static IEnumerable<string> VisibleTexts()
        {
            List<Object> all;
            lock (Object.All) all = new(Object.All);
            foreach (var o in all)
                if (o is TMPro.TextMeshProUGUI t && t.text.Length > 0 && t.gameObject.activeInHierarchy && UnderCanvas(t.transform))
                    yield return t.text;
        }

        static bool UnderCanvas(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.gameObject.components.Exists(c => c is Canvas)) return true;
            return false;
        }

        static List<Key> KeysAt(int i)
        {
            while (keys.Count <= i) keys.Add(new List<Key>());
            return keys[i];
        }

        static List<Drawn> Pass(MonoBehaviour[] all, EventType type)
        {
            var drawn = GUI.pass = new List<Drawn>();
            var e = new Event { type = type, mousePosition = pointer };
            foreach (var b in all)
            {
                Event.current = e;
                GUI.color = GUI.backgroundColor = Color.white;
                Call(b, "OnGUI");
            }
            Event.current = null;
            GUI.pass = null;
            return drawn;
        }

        /// <summary>
        /// Calls the parameterless method of that name declared on the behaviour's class or a base
        /// below MonoBehaviour, if it has one, the behaviour still exists and its object is active
        /// in the hierarchy. An exception is written out and the frame goes on, as in the engine.
        /// </summary>
        static void Call(MonoBehaviour b, string name)
        {
            if (b == null || b.gameObject == null || !b.gameObject.activeInHierarchy) return;
            var key = (b.GetType(), name);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = key.Item1; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { m?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception ex) { Console.WriteLine($"[Exception in {key.Item1.Name}.{name}] {ex}"); }
        }
    }
}
