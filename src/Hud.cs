/*
 * Draws a fallback IMGUI replay overlay along the bottom of the screen, one panel per player, and
 * offers windows, buttons, tabs, bars, dividers, slots and tooltips that other code calls during
 * each GUI event. All flat drawing goes through Fill and Text. On first use these call Probe,
 * which picks a rectangle-fill mode and a text mode that do not throw, and that choice is then
 * reused through the static fields fillMode and textMode. Widgets try sprites through Skin first
 * and fall back to flat fills and frames. Shared static state includes the Ts text holders built
 * once by Styles, the per-colour texture cache, the collapsed window keys, the per-frame window
 * rects read by OverWindow, and the pending tooltip that Tip records and DrawTip reads and clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KingArt.Application;
using KingArt.BattleLib.Actors;
using KingArt.BattleLib.Config;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Players;
using KingArt.BattleLib.Resources;
using UnityEngine;

namespace Dow4Observer
{
    // Fallback replay HUD drawn with IMGUI while the UGUI one has failed: per player, a team band showing
    // who they are, with army composition underneath.
    //
    // Which way of filling a rectangle works is not known in advance, so Probe() below tries each path on
    // first use, keeps the first one that does not fail and writes the result to the log.
    internal static class Hud
    {
        /// <summary>
        /// Cache of 1x1 textures keyed by the colour packed into an int by Tex, so each distinct
        /// colour allocates one texture that is then reused.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> Solid = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Checked first in Draw; when false the player panels are skipped, but the widget methods
        /// still draw.
        /// </summary>
        internal static bool Visible = true;

        /// <summary>
        /// -1 means not yet probed; Fill and Text call Probe while it is negative, and Probe always
        /// leaves it between 0 and 4.
        /// </summary>
        private static int fillMode = -1;  // 0 = texture, 1 = box tinted by backgroundColor, 2 = box tinted by GUI.color, 3 = plain box, 4 = none

        // One holder per text size/style.
        internal class Ts { public int Size; public Color Color; public FontStyle Fs; public GUIStyle Style; }

        // Collapsed window keys (first part of the title), surviving between frames.
        internal static readonly System.Collections.Generic.HashSet<string> collapsed = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// -1 until Probe runs; Probe sets 0 only if a Ts built by Make has a style and a label
        /// drawn with it does not throw.
        /// </summary>
        private static int textMode = -1;  // 0 = GUIStyle.normal.textColor, 1 = GUI.skin.label, 2 = GUI.Label

        /// <summary>
        /// Returns a cached solid-colour texture. Each channel is scaled to 0..255 and packed into
        /// one byte of the key, red highest, so opaque red (1,0,0,1) gives 0xFF0000FF. A cached
        /// texture that Unity has destroyed compares equal to null, so it is rebuilt and replaces
        /// the old entry.
        /// </summary>
        private static Texture2D Tex(Color c)
        {
            int key = ((int)(c.r * 255) << 24) | ((int)(c.g * 255) << 16) | ((int)(c.b * 255) << 8) | (int)(c.a * 255);
            if (Solid.TryGetValue(key, out Texture2D t) && t != null) return t;
            // HideAndDontSave keeps the texture hidden, out of saves and out of unused-asset
            // unloading, so a cached entry is not freed behind the cache.
            t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); t.hideFlags = HideFlags.HideAndDontSave;
            return Solid[key] = t;
        }

        // Try each way of drawing a filled rectangle and stay with the first that does not throw.
        // Each attempt is wrapped, so a path that fails is simply skipped.
        private static void Probe()
        {
            Rect r = new Rect(-50, -50, 10, 10); // off screen, so even if it does draw it does not matter
            // Set before any attempt, so if every path throws, Fill ends in the do-nothing mode
            // instead of probing again.
            fillMode = 4;
            // Order is preference: a texture draw, then a box tinted by backgroundColor, then one
            // tinted by GUI.color, then an untinted box.
            Action[] fills =
            {
                () => GUI.DrawTexture(r, Tex(Color.red)),
                () => BoxFill(r, Color.red, true),
                () => BoxFill(r, Color.red, false),
                () => GUI.Box(r, ""),
            };

            for (int i = 0; i < fills.Length; i++)
            {
                // The first path that runs without throwing sets fillMode to its index, and the
                // break stops the loop there.
                try { fills[i](); fillMode = i; } catch (Exception e) { Plugin.Note($"fill mode {i} unavailable: {e.Message}"); continue; }
                break;
            }

            // Mode 2 is what remains if both the styled label and the skin label throw.
            textMode = 2;
            try
            {
                // Make catches GUIStyle failures itself and returns a holder with a null Style, so
                // that case is turned into an exception here to fall through to the skin label.
                Ts probe = Make(12, Color.white, FontStyle.Normal);
                if (probe.Style == null) throw new Exception("no style");
                GUI.Label(r, "x", probe.Style);
                textMode = 0;
            }
            catch (Exception e)
            {
                Plugin.Note("styled label unavailable: " + e.Message);
                try { SkinLabel(r, "x", 12, Color.white, FontStyle.Normal); textMode = 1; }
                catch (Exception e2) { Plugin.Note("skin label unavailable: " + e2.Message); textMode = 2; }
            }
            Plugin.Note($"ui probe: fill mode {fillMode}, text mode {textMode}");
        }

        // Filled rectangle by way of GUI.Box with a white background, tinted either by GUI.backgroundColor
        // or by GUI.color. The skin's own background is put back afterwards.
        private static void BoxFill(Rect r, Color c, bool background)
        {
            // GUI.skin.box is shared by every box drawn in this event. Its background is swapped
            // to white so the tint shows as a flat colour, then put back.
            GUIStyle s = GUI.skin.box;
            Texture2D saved = s.normal.background;
            s.normal.background = Texture2D.whiteTexture;
            if (background)
            {
                Color b = GUI.backgroundColor;
                GUI.backgroundColor = c;
                GUI.Box(r, "");
                GUI.backgroundColor = b;
            }
            else
            {
                Color o = GUI.color;
                GUI.color = c;
                GUI.Box(r, "");
                GUI.color = o;
            }
            s.normal.background = saved;
        }

        /// <summary>
        /// Draws through the shared GUI.skin.label by setting its size, colour, font style,
        /// middle-left alignment and no wrapping, then restoring all five so other IMGUI labels
        /// keep their look.
        /// </summary>
        private static void SkinLabel(Rect r, string text, int size, Color color, FontStyle fs)
        {
            GUIStyle s = GUI.skin.label;
            int oldSize = s.fontSize; Color oldColor = s.normal.textColor; FontStyle oldFs = s.fontStyle; TextAnchor oldAlign = s.alignment; bool oldWrap = s.wordWrap;
            s.fontSize = size; s.normal.textColor = color; s.fontStyle = fs; s.alignment = TextAnchor.MiddleLeft; s.wordWrap = false;
            GUI.Label(r, text);
            s.fontSize = oldSize; s.normal.textColor = oldColor; s.fontStyle = oldFs; s.alignment = oldAlign; s.wordWrap = oldWrap;
        }

        // Label with an explicit alignment. GUIStyle is shared between callers, so it is put back afterwards.
        internal static void Text(Rect r, string text, Ts t, TextAnchor align)
        {
            // Without a style there is nothing to align, so the text goes down the plain path,
            // which for skin labels is always middle-left.
            if (t.Style == null) { Text(r, text, t); return; }
            // The alignment is restored in finally because the same Ts is reused later for labels
            // with other alignments.
            TextAnchor old = t.Style.alignment;
            t.Style.alignment = align;
            try { Text(r, text, t); }
            finally { t.Style.alignment = old; }
        }

        /// <summary>
        /// Draws by the probed textMode. Mode 0 uses the holder's style, recoloured from Ts.Color
        /// on every call so callers may change Color for one draw. Mode 1, or mode 0 with a null
        /// style, uses the skin label with the holder's size, colour and font style. Mode 2 is a
        /// bare GUI.Label that uses none of the holder's settings.
        /// </summary>
        internal static void Text(Rect r, string text, Ts t)
        {
            if (textMode < 0) Probe();
            if (textMode == 0 && t.Style != null)
            {
                t.Style.normal.textColor = t.Color;
                GUI.Label(r, text, t.Style);
            }
            else if (textMode <= 1) SkinLabel(r, text, t.Size, t.Color, t.Fs);
            else GUI.Label(r, text);
        }

        /// <summary>
        /// Fills a rectangle by the probed fillMode, probing first if that has not happened yet.
        /// </summary>
        internal static void Fill(Rect r, Color c)
        {
            if (fillMode < 0) Probe();
            switch (fillMode)
            {
                case 0: GUI.DrawTexture(r, Tex(c)); break;
                case 1: BoxFill(r, c, true); break;
                case 2: BoxFill(r, c, false); break;
                // A plain box cannot be tinted, so in this mode only mostly opaque areas over 20
                // pixels each way are drawn. Thin strips such as frame edges and divider lines are
                // left out.
                case 3: if (c.a > 0.5f && r.width > 20 && r.height > 20) GUI.Box(r, ""); break;
                default: break; // no usable path - the HUD simply stays invisible
            }
        }

        // Rects of the panel's windows this frame. IMGUI draws once per event and the mouse generates
        // several, so a window registers more than once per frame. Entries therefore carry the frame
        // they were last seen in and are dropped once stale, rather than cleared every event (which
        // left nothing registered by the time anything was hovered).
        private static readonly System.Collections.Generic.List<(Rect r, int f)> windows = new System.Collections.Generic.List<(Rect, int)>();

        // Whether a GUI-space point is over one of this plugin's windows this frame.
        internal static bool OverWindow(Vector2 guiPos)
        {
            // Pruning happens only here. Entries older than three frames are dropped, so a window
            // that stops drawing leaves the hover test within a few frames.
            int f = UnityEngine.Time.frameCount;
            windows.RemoveAll(w => f - w.f > 3);
            return windows.Any(w => w.r.Contains(guiPos));
        }

        // ---- mouse ---------------------------------------------------------------------------------

        // Mouse position in GUI space, from the input system where it is available.
        internal static Vector2 Mouse
        {
            get
            {
                try
                {
                    // The input system reports the mouse from the bottom-left corner, so y is
                    // flipped against Screen.height to get IMGUI's top-left space. On a 1080-high
                    // screen a reading of y 1000 becomes 80.
                    var m = UnityEngine.InputSystem.Mouse.current;
                    if (m != null) { var p = m.position.ReadValue(); return new Vector2(p.x, Screen.height - p.y); }
                }
                catch { }
                // If the input system is absent or throws, the current event's mouse position is
                // used, and zero when there is no event.
                return UnityEngine.Event.current == null ? Vector2.zero : UnityEngine.Event.current.mousePosition;
            }
        }

        /// <summary>
        /// Records a tooltip to show this frame while the mouse is over the given area. Only
        /// Repaint events count, and the last caller in a frame wins, because DrawTip reads and
        /// clears the pair once.
        /// </summary>
        internal static void Tip(Rect over, string t, string body)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.Repaint || !over.Contains(Mouse)) return;
            tipTitle = t; tipBody = body;
        }

        // +1 for a scroll down, -1 for a scroll up, 0 none.
        internal static int Wheel(Rect r)
        {
            // Reads the wheel only during Repaint and only while the mouse is over r, so each
            // frame yields at most one step per area however far the wheel moved. A delta within
            // 0.01 of zero counts as none; negative y maps to +1 and positive y to -1.
            Event e = Event.current;
            if (e == null || e.type != EventType.Repaint || !r.Contains(Mouse)) return 0;
            try
            {
                var m = UnityEngine.InputSystem.Mouse.current;
                if (m == null) return 0;
                float y = m.scroll.ReadValue().y;
                return y < -0.01f ? 1 : (y > 0.01f ? -1 : 0);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Draws the tooltip that Tip recorded this frame, at scale k. Title and body are cleared
        /// before the Repaint check, so a tip never carries into the next frame even when this call
        /// returns early.
        /// </summary>
        internal static void DrawTip(float k)
        {
            string t = tipTitle; string body = tipBody; tipBody = null; tipTitle = null;
            if (t == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            Styles(k);
            // Each newline in the body starts a new text line; an empty body leaves a box with the
            // title only.
            string[] lines = string.IsNullOrEmpty(body) ? new string[0] : body.Split('\n');
            // Box height is two paddings, a 24-unit title row and one 20-unit row per body line,
            // all times k. At k = 1 a three-line body gives 20 + 24 + 60 = 104.
            float w = 380 * k, line = 20 * k, pad = 10 * k, bh = pad * 2 + 24 * k + line * lines.Length;
            Vector2 m = Mouse;
            // Placed 18 units below and right of the cursor, but pulled back so it stays 8 units
            // inside the right and bottom edges of the screen.
            float x = Mathf.Min(m.x + 18 * k, Screen.width - w - 8 * k), y = Mathf.Min(m.y + 18 * k, Screen.height - bh - 8 * k);
            Rect box = new Rect(x, y, w, bh);
            Fill(box, new Color(0.03f, 0.03f, 0.035f, 0.97f));
            // The flat frame is only a fallback for when the skin is off or its frame texture is missing.
            if (Skin.Off || !Skin.Nine(box, "MAINMENU_TOOLTIP_GENERIC_FRAME", 0.4f * k, Color.white)) Frame(box, Edge, Mathf.Max(1, k));
            Text(new Rect(x + pad, y + pad, w - pad * 2, 24 * k), t, title);
            float ty = y + pad + 24 * k;
            foreach (string l in lines) { Text(new Rect(x + pad, ty, w - pad * 2, line), l, small); ty += line; }
        }

        // Heading strip of a window: clicking it collapses or opens the window.
        internal const float HeadH = 34f;

        /// <summary>
        /// Shared text holders, created once by Styles. Widgets change a holder's Color for one
        /// draw and then put it back.
        /// </summary>
        internal static Ts label, big, small, title, num;
        /// <summary>
        /// Set after 200 caught errors in Draw, and then Draw returns at once every frame after.
        /// </summary>
        private static bool failed;
        private static int errors;
        /// <summary>
        /// Holds the last logged message, so the same error is written to the log only once in a
        /// row.
        /// </summary>
        private static string lastErr;
        /// <summary>
        /// Pending tooltip, set by Tip and read and cleared by DrawTip.
        /// </summary>
        private static string tipTitle, tipBody;

        // ---- Widgets: the game's own art where it has a sprite, flat fill otherwise.
        // Every one falls back to the flat version, so nothing can break if a sprite name is wrong.

        // A window with a title strip. The title's first part (before four spaces) is the key under which
        // the collapsed state is kept unless one is given. Returns whether the body should be drawn.
        internal static bool Window(Rect r, string title, float k, Faction? fac = null, string key = null)
        {
            Styles(k);
            // The title splits at its first run of four spaces. For "Army    3 units" the key is
            // "Army", and the open title becomes "Army    3 units   [-]".
            string[] parts = title.Split(new[] { "    " }, 2, StringSplitOptions.None);
            // A given key lets two windows whose titles share a first part keep separate collapsed
            // states.
            if (key == null) key = parts[0];
            bool shut = collapsed.Contains(key);
            Rect head = new Rect(r.x, r.y, r.width, HeadH * k);
            Event e = Event.current;
            // The toggle acts on a left MouseDown inside the heading strip. The event is used, so
            // nothing drawn under it also reacts to that click.
            if (e != null && e.type == EventType.MouseDown && e.button == 0 && head.Contains(e.mousePosition))
            {
                if (shut) collapsed.Remove(key); else collapsed.Add(key);
                shut = !shut;
                e.Use();
            }
            if (shut)
            {
                // A collapsed window shrinks to a 36-unit strip, and that smaller rect is the one
                // registered for hover checks.
                r = new Rect(r.x, r.y, r.width, 36 * k);
                title = parts[0] + "    [+] click to open";
            }
            else title = parts[0] + "    " + (parts.Length > 1 ? parts[1].Trim() + "   " : "") + "[-]";
            // Registered only on Repaint, stamped with the frame, so OverWindow can drop rects
            // from windows that are no longer drawn.
            if (Event.current != null && Event.current.type == EventType.Repaint) windows.Add((r, Time.frameCount));
            // The skinned window is tried first. If its frame sprite is missing it returns false
            // after drawing part of itself, and the flat window is then drawn over it.
            if (!Skin.Off && SkinWindow(r, title, k, fac)) return !shut;
            try
            {
                Fill(r, Panel);
                Frame(r, Edge, Mathf.Max(1, 2 * k));
                // The title strip is 26 units high but never taller than the window minus its
                // 2-unit borders.
                Rect strip = new Rect(r.x + 2 * k, r.y + 2 * k, r.width - 4 * k, Mathf.Min(26 * k, r.height - 4 * k));
                Fill(strip, new Color(0.16f, 0.14f, 0.11f, 1f));
                Text(new Rect(strip.x + 8 * k, strip.y, strip.width, strip.height), title, label);
            }
            catch
            {
                // If flat drawing throws, IMGUI's own box showing the title stands in.
                GUI.Box(r, "");
                GUI.Box(r, title);
            }
            // True means the caller should draw the window body.
            return !shut;
        }

        // Window drawn with the faction's tooltip art. False if the frame sprite is missing.
        private static bool SkinWindow(Rect r, string title, float k, Faction? fac)
        {
            // With no faction there is no prefix, so the generic main-menu frame is used and the
            // header frame comes from the SM set.
            string prefix = fac.HasValue ? Skin.Prefix(fac.Value) : null;
            Fill(r, new Color(0.045f, 0.045f, 0.05f, 0.94f));
            Skin.Stretch(r, "Generic_UITexture_InfoPanelOverlay", new Color(1, 1, 1, 0.35f));
            Rect head = new Rect(r.x + 4 * k, r.y + 4 * k, r.width - 8 * k, 28 * k);
            Fill(head, new Color(0, 0, 0, 0.35f));
            Skin.Stretch(head, "SM_HUD_BOX_BACKGROUND_THIN", new Color(1, 1, 1, 0.9f));
            // The ORK header frame gets the explicit border vector (150, 0, 150, 0); every other
            // prefix passes none and takes Skin.Nine's default.
            Vector4? border = prefix == "ORK" ? new Vector4(150, 0, 150, 0) : null;
            Skin.Nine(head, (prefix ?? "SM") + "_HUD_TOOLTIP_INNER_FRAME_HEADER", 0.32f * k, Color.white, border);
            string frame = prefix != null ? prefix + "_HUD_TOOLTIP_FRAME" : "MAINMENU_TOOLTIP_GENERIC_FRAME";
            // Only a missing outer frame counts as failure. The overlay, the header background and
            // the header frame are drawn whether or not they exist.
            if (!Skin.Nine(r, frame, FrameScale(prefix) * k, Color.white)) return false;
            string[] parts = title.Split(new[] { "    " }, 2, StringSplitOptions.None);
            // The title is indented 16 units with no faction, ORK or SM, and 52 units for other
            // prefixes. The text after four spaces is right-aligned in the header in the small
            // style.
            Text(new Rect(r.x + (prefix == null || prefix == "ORK" || prefix == "SM" ? 16 : 52) * k, head.y, r.width * 0.7f, head.height), parts[0], Hud.title);
            if (parts.Length > 1) Text(new Rect(r.x, head.y, r.width - 18 * k, head.height), parts[1].Trim(), small, TextAnchor.MiddleRight);
            return true;
        }

        // Nine-slice scale of each faction's tooltip frame.
        private static float FrameScale(string p)
        {
            // Nine-slice scale of the outer frame before it is multiplied by k; a null or unlisted
            // prefix gets 0.55.
            switch (p)
            {
                case "ADM": return 0.34f;
                case "NEC": return 0.32f;
                case "ORK": return 0.5f;
                case "SM": return 0.6f;
                default: return 0.55f;
            }
        }

        /// <summary>
        /// Draws a button and reports a click. With the skin off, IMGUI's button is used, with bold
        /// markup on the active one. Otherwise a tinted fill (brown-gold when active, lighter when
        /// hovered) sits under the frame sprite. If that sprite is missing, the IMGUI button is
        /// drawn on top and its result returned.
        /// </summary>
        internal static bool Button(Rect r, string text, float k, bool active = false)
        {
            Styles(k);
            Event e = Event.current;
            bool hover = r.Contains(Mouse);
            if (Skin.Off) return GUI.Button(r, active ? "<b>" + text + "</b>" : text);
            Fill(new Rect(r.x + 2 * k, r.y + 2 * k, r.width - 4 * k, r.height - 4 * k),
                 active ? new Color(0.3f, 0.24f, 0.12f, 0.85f) : hover ? new Color(0.22f, 0.2f, 0.17f, 0.85f) : new Color(0.1f, 0.1f, 0.11f, 0.85f));
            if (!Skin.Nine(r, "MAINMENU_BUTTON_FRAME", 0.3f * k, active ? new Color(1f, 0.85f, 0.55f) : hover ? Color.white : new Color(0.8f, 0.8f, 0.8f)))
                return GUI.Button(r, text);
            // label is shared, so its colour is saved and restored around this one draw.
            Color save = label.Color;
            label.Color = active ? Gold : hover ? Color.white : new Color(0.86f, 0.83f, 0.76f);
            Text(r, text, label, TextAnchor.MiddleCenter);
            label.Color = save;
            // A click counts on a left MouseDown while hovered. The event is used so that
            // overlapping controls do not also take it.
            if (hover && e.type == EventType.MouseDown && e.button == 0) { e.Use(); return true; }
            return false;
        }

        /// <summary>
        /// Works like Button, but with a tab frame and a gold highlight line along the bottom 4
        /// units when active. The tab frame's result is not checked, so with the skin on there is
        /// no IMGUI fallback.
        /// </summary>
        internal static bool Tab(Rect r, string text, float k, bool active)
        {
            Styles(k);
            Event e = Event.current;
            bool hover = r.Contains(Mouse);
            if (Skin.Off) return GUI.Button(r, active ? "<b>" + text + "</b>" : text);
            Fill(r, active ? new Color(0.25f, 0.2f, 0.11f, 0.7f) : hover ? new Color(1, 1, 1, 0.06f) : new Color(0, 0, 0, 0.25f));
            Skin.Nine(r, "Generic_MenuTab_Frame", 0.5f * k, active ? Gold : new Color(0.55f, 0.52f, 0.47f));
            if (active) Skin.Stretch(new Rect(r.x, r.yMax - 4 * k, r.width, 4 * k), "Generic_MenuTab_HighlightLine", Gold);
            Color save = label.Color;
            label.Color = active ? Gold : hover ? Color.white : new Color(0.75f, 0.72f, 0.66f);
            Text(r, text, label, TextAnchor.MiddleCenter);
            label.Color = save;
            if (hover && e.type == EventType.MouseDown && e.button == 0) { e.Use(); return true; }
            return false;
        }

        internal static void Bar(Rect r, float frac, Color c, float k)
        {
            // frac is clamped, so values outside 0..1 draw an empty or a full bar.
            frac = Mathf.Clamp01(frac);
            // Flat version: a faint track plus a fill whose width is frac of the rect.
            if (Skin.Off || !Skin.Nine(r, "Generic_Bar_BG", r.height / 12f, new Color(0.18f, 0.18f, 0.18f, 0.95f)))
            {
                Fill(r, new Color(1, 1, 1, 0.1f));
                Fill(new Rect(r.x, r.y, r.width * frac, r.height), c);
                return;
            }
            // With the skinned track drawn, an empty bar draws nothing more.
            if (frac <= 0.001f) return;
            float inset = r.height * 0.17f;
            // The fill is inset by 17% of the height on every side and is never narrower than 60%
            // of the height, so a small non-zero value stays visible. At height 20 and width 200
            // the inset is 3.4, and frac 0.5 gives max(12, 96.6) = 96.6.
            Rect bar = new Rect(r.x + inset, r.y + inset, Mathf.Max(r.height * 0.6f, (r.width - inset * 2) * frac), r.height - inset * 2);
            if (!Skin.Nine(bar, "Generic_Bar", bar.height / 8f, c)) Fill(bar, c);
        }

        /// <summary>
        /// Uses the faction's divider sprite, or the main-menu divider with no faction. Without the
        /// skin it draws a 1-pixel line across the vertical middle.
        /// </summary>
        internal static void Divider(Rect r, Faction? fac = null)
        {
            string prefix = fac.HasValue ? Skin.Prefix(fac.Value) : null;
            if (Skin.Off || !Skin.Stretch(r, prefix != null ? prefix + "_HUD_COMPLETE_DIVIDER" : "MAINMENU_HORIZONTAL_DIVIDER", Color.white))
                Fill(new Rect(r.x, r.center.y, r.width, 1), Edge);
        }

        /// <summary>
        /// Dark backing for a slot, with a frame sprite on top when the skin is on; a missing
        /// sprite just leaves the backing.
        /// </summary>
        internal static void Slot(Rect r, float k)
        {
            Fill(r, new Color(0, 0, 0, 0.45f));
            if (!Skin.Off) Skin.Nine(r, "SM_HUD_BUTTON _SLOT", 0.18f * k, new Color(0.85f, 0.85f, 0.85f));
        }

        /// <summary>
        /// Draws four edge strips of thickness t inside r, with the corners covered twice.
        /// </summary>
        private static void Frame(Rect r, Color c, float t)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        /// <summary>
        /// Builds the shared holders only once, at the scale of the first call. Later calls with
        /// another k keep the first sizes.
        /// </summary>
        internal static void Styles(float k)
        {
            if (label != null) return;
            label = Make(15 * k, new Color(0.92f, 0.88f, 0.78f), FontStyle.Normal);
            big = Make(19 * k, Color.white, FontStyle.Normal, true);
            small = Make(13 * k, new Color(0.72f, 0.7f, 0.64f), FontStyle.Normal);
            title = Make(19 * k, new Color(0.93f, 0.8f, 0.52f), FontStyle.Normal, true);
            num = Make(17 * k, Color.white, FontStyle.Normal, true);
        }

        private static bool styleWarned;

        // ---- Styles, kept as holder objects rather than GUIStyle so a font that IMGUI refuses cannot
        // throw the whole HUD away again. The holder draws with a SkinLabel when its style is bad.
        private static Ts Make(float size, Color color, FontStyle fs, bool heading = false)
        {
            // Size is rounded to whole pixels, so at k = 1.25 the label size 15 becomes 19 (18.75
            // rounded).
            Ts t = new Ts { Size = Mathf.RoundToInt(size), Color = color, Fs = fs };
            try
            {
                GUIStyle s = new GUIStyle();
                s.fontSize = t.Size; s.fontStyle = fs; s.alignment = TextAnchor.MiddleLeft;
                s.clipping = TextClipping.Clip; s.richText = true; s.normal.textColor = color;
                Font f = null;
                // Skin fonts are optional. A throw or a null falls back to the skin label's font,
                // and if that also fails the style keeps IMGUI's default.
                try { f = heading ? Skin.Head : Skin.Body; } catch { }
                if (f != null) s.font = f; else { try { s.font = GUI.skin.label.font; } catch { } }
                // Style is assigned only after every setting has succeeded, so a half-built style
                // is never kept.
                t.Style = s;
            }
            catch (Exception e) { if (!styleWarned) { styleWarned = true; Plugin.Note("GUIStyle unavailable: " + e.Message); } }
            // Always returns a holder; a null Style makes Text use the skin label.
            return t;
        }

        private static readonly Color Panel = new Color(0.07f, 0.07f, 0.075f, 0.93f);
        private static readonly Color Edge = new Color(0.36f, 0.33f, 0.28f, 1f);
        /// <summary>
        /// Also marks the POV player's frame and the active buttons and tabs.
        /// </summary>
        internal static readonly Color Gold = new Color(0.86f, 0.7f, 0.36f);
        private static readonly Color Power = new Color(0.45f, 0.7f, 1f);

        // Team bands.
        internal static readonly Color[] Team =
        {
            new Color(0.12f, 0.35f, 0.7f),   // blue
            new Color(0.62f, 0.1f, 0.1f),    // red
            new Color(0.15f, 0.55f, 0.25f),  // green
            new Color(0.55f, 0.4f, 0.1f),    // gold
        };

        /// <summary>
        /// Draws one panel per player in a row centred along the bottom of the screen. It runs only
        /// while Visible, not disabled, and while Ugui reports failure.
        /// </summary>
        internal static void Draw(ServiceGame g, float k)
        {
            if (!Visible || failed || !Ugui.Failed) return; // a working UGUI HUD suppresses this fallback
            try
            {
                Styles(k);
                List<Operator> players = ReplayControl.Players(g);
                // Nothing is drawn until there are players and the battle view's system actors are
                // ready.
                if (players.Count == 0) return;
                if (g.BattleView == null || !g.BattleView.SystemActorsReady) return;
                ResourceSystemActor res = g.BattleView.ResourceSystemActor;

                // Panels are 600 by 76 units with 12-unit gaps. At k = 1, two players on a
                // 1920-wide screen make a 1212-wide row starting at x 354, sitting 8 units above
                // the bottom.
                float w = 600 * k, h = 76 * k, gap = 12 * k;
                float total = players.Count * w + (players.Count - 1) * gap;
                float x0 = (Screen.width - total) / 2f, y = Screen.height - h - 8 * k;
                for (int i = 0; i < players.Count; i++)
                    DrawPlayer(g, res, players[i], new Rect(x0 + i * (w + gap), y, w, h), k, i);
            }
            catch (Exception e)
            {
                // Errors are counted over the whole session, not in a row, so 200 failures in
                // total disable the HUD.
                errors++;
                // Keep drawing and say what failed; disable only if it keeps failing, and then say that too.
                if (e.Message != lastErr) { lastErr = e.Message; Plugin.Note("hud error: " + e); }
                if (errors >= 200) { failed = true; Plugin.Note("hud disabled after repeated errors"); }
            }
        }

        private static void DrawPlayer(ServiceGame g, ResourceSystemActor res, Operator op, Rect r, float k, int index)
        {
            BattleSlot slot = op.AssignedSlot;
            // Team colour cycles through the four bands by team id, and Abs keeps a negative id in
            // range; team 5 gets red, and so does team -1.
            Color team = Team[Mathf.Abs((int)slot.TeamId) % Team.Length];
            // The player whose id matches the local player is the point of view and gets a gold
            // frame and a (POV) tag.
            bool pov = g.LocalPlayerId == op.Id;

            Fill(r, Panel);
            Frame(r, pov ? Gold : Edge, Mathf.Max(1, 2 * k));

            float pad = 8 * k, bandH = 30 * k;
            Rect band = new Rect(r.x + pad, r.y + pad, r.width - pad * 2, bandH);
            Fill(band, team);
            Fill(new Rect(band.x, band.yMax - 2 * k, band.width, 2 * k), new Color(0, 0, 0, 0.35f)); // drop line
            // An empty name falls back to "Player " plus the id.
            string name = string.IsNullOrEmpty(op.PlayerName) ? "Player " + op.Id : op.PlayerName;
            Text(new Rect(band.x + 8 * k, band.y, band.width * 0.65f, bandH), name, big);
            Text(new Rect(band.x + band.width * 0.62f, band.y, band.width * 0.36f, bandH),
                 FactionName(slot.Faction) + (pov ? "   (POV)" : ""), label);

            // Army composition from the live unit roster.
            float ay = band.yMax + 6 * k;
            // Army.Of gives name and count pairs. A count above one shows as "name xN", and
            // entries are joined by three spaces.
            List<KeyValuePair<string, int>> army = Army.Of(g.BattleView, slot.Id);
            string armyText = army.Count == 0 ? "no units" : string.Join("   ", army.Select(a => a.Value > 1 ? $"{a.Key} x{a.Value}" : a.Key));
            // The army area takes the height left between the band and the bottom padding.
            Rect armyArea = new Rect(r.x + pad, ay, r.width - pad * 2, r.yMax - pad - ay);
            Fill(armyArea, new Color(1, 1, 1, 0.035f));
            Text(new Rect(armyArea.x + 8 * k, armyArea.y, armyArea.width - 16 * k, armyArea.height), armyText, label);
        }

        /// <summary>
        /// Draws a stat cell with a small title in the top third, the value in the accent colour in
        /// the middle, and an optional income line. A float value is shown rounded to a whole
        /// number; other values use ToString.
        /// </summary>
        private static void Cell(Rect r, string title, object value, float? income, Color accent, float k)
        {
            Fill(r, new Color(1, 1, 1, 0.035f));
            Fill(new Rect(r.x, r.y, 3 * k, r.height), accent); // colour bar along the left edge
            Text(new Rect(r.x + 9 * k, r.y + 2 * k, r.width - 10 * k, r.height * 0.33f), title, small);
            string v = value is float f ? f.ToString("0") : value?.ToString();
            Color save = big.Color; big.Color = accent;
            Text(new Rect(r.x + 9 * k, r.y + r.height * 0.30f, r.width - 10 * k, r.height * 0.40f), v, big);
            big.Color = save;
            if (income.HasValue)
            {
                Color keep = small.Color;
                // Income is per second but shown per minute with its sign, so 0.5 per second reads
                // "+30 /min". Zero and above is green, negative is red.
                small.Color = income.Value >= 0 ? new Color(0.45f, 0.85f, 0.45f) : new Color(0.95f, 0.4f, 0.35f);
                Text(new Rect(r.x + 9 * k, r.y + r.height * 0.68f, r.width - 10 * k, r.height * 0.30f),
                     (income.Value >= 0 ? "+" : "") + (income.Value * 60).ToString("0") + " /min", small);
                small.Color = keep;
            }
        }

        // A failing lookup reads as zero (or no income) rather than breaking the HUD.
        private static float Get(ResourceSystemActor r, BattleSlotId id, ResourceType t) { try { return r?.GetResource(id, t) ?? 0; } catch { return 0; } }
        /// <summary>
        /// Same pattern for the resource limit: a null actor or a throw reads as zero.
        /// </summary>
        private static float Limit(ResourceSystemActor r, BattleSlotId id, ResourceType t) { try { return r?.GetResourceLimit(id, t) ?? 0; } catch { return 0; } }
        /// <summary>
        /// Gives null on a throw or a null actor, which Cell shows as no income line.
        /// </summary>
        private static float? Income(ResourceSystemActor r, BattleSlotId id, ResourceType t) { try { return r?.GetResourceNetIncomePerSecond(id, t); } catch { return null; } }

        // Display names for the faction enum; anything else shows its enum name.
        internal static string FactionName(Faction f)
        {
            switch (f)
            {
                case Faction.SpaceMarine: return "Space Marines";
                case Faction.Ork: return "Orks";
                case Faction.Necron: return "Necrons";
                case Faction.AdeptusMechanicus: return "Adeptus Mechanicus";
                case Faction.ImperialGuard: return "Imperial Guard";
                default: return f.ToString();
            }
        }
    }
}
