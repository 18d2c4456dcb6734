/*
 * Stand-in for UnityEngine's immediate-mode GUI (IMGUI) and the value types it draws with: Rect,
 * Color, Mathf. Nothing is painted: each GUI.Label/Box/Button/DrawTexture call is recorded, with
 * its kind, rect and text, into the GUI pass the frame loop is running, and Event.current is that
 * pass's event (see EngineLoop). Styles and skins are plain settings that nothing reads back.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new(x + width / 2, y + height / 2);
        /// <summary>Left and top edges inside, right and bottom edges outside, as in the engine.</summary>
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => $"(x:{x:0.##}, y:{y:0.##}, width:{width:0.##}, height:{height:0.##})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color red => new(1, 0, 0);
        public static Color white => new(1, 1, 1);
        /// <summary>t is clamped to 0..1.</summary>
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Abs(int v) => Math.Abs(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        /// <summary>Halves round to the even neighbour, as in the engine.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        /// <summary>Both tints are white again at the start of every OnGUI call, as in the engine.</summary>
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;

        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, image?.name ?? "");
        public static void Box(Rect position, string text) => Record("box", position, text);
        public static void Label(Rect position, string text) => Record("label", position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);

        /// <summary>True for a left MouseDown inside the rect; the event is used then.</summary>
        public static bool Button(Rect position, string text)
        {
            Record("button", position, text);
            var e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        /// <summary>The running GUI pass's record; null outside the passes.</summary>
        internal static List<EngineLoop.Drawn> pass;

        static void Record(string kind, Rect r, string text)
        {
            if (pass == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            pass.Add(new EngineLoop.Drawn(kind, r, text ?? ""));
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; } = new();
        public GUIStyle label { get; } = new();
        public GUIStyle button { get; } = new();
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; } = new();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; }
        public Font font { get; set; }
        public RectOffset border { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset margin { get; set; }
        public RectOffset overflow { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    /// <summary>One per GUI pass; every OnGUI of the pass sees the same event, so a used one stays used.</summary>
    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
        public int button { get; internal set; }
        public Vector2 mousePosition { get; internal set; }
        public void Use() => type = EventType.Used;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum FontStyle { Normal = 0 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
}
