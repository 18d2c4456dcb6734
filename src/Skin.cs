/*
 * Loads skin art and icons from raw RGBA files in folders beside the plugin, describes them from
 * JSON metadata, and draws them through IMGUI either stretched, nine-sliced or fitted by aspect.
 * Get and Icon load once per name and cache every result, including misses, so per-frame calls
 * stay cheap. Nine cuts sub-rectangles from the kept pixel bytes through Piece, and every draw
 * goes through Draw with one cached GUIStyle per texture. Any drawing exception sets a shared flag
 * that turns every later skin call into a failure, so callers fall back to flat panels for the
 * rest of the session.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using KingArt.BattleLib.Config;
using TmpFontAsset = TMPro.TMP_FontAsset;
using UFont = UnityEngine.Font;

namespace Dow4Observer;

// The observer panel skin: HUD art drawn as nine-slices or stretched, icons by id, and the game's
// own fonts where they can be found, else default fonts. Every load is allowed to fail quietly -
// anything missing means a flat panel.
static class Skin
{
    /// <summary>
    /// One loaded skin image: the uploaded texture, its nine-slice insets, and the source bytes
    /// kept so Piece can cut sub-textures without reading the texture back.
    /// </summary>
    sealed class Art
    {
        public Texture2D Tex;               // full frame
        /// <summary>
        /// Order is x left, y bottom, z right, w top, matching how Nine reads it.
        /// </summary>
        public Vector4 Border;              // corner insets, source pixels
        public byte[] Raw;                  // full frame RGBA, for cutting pieces
        public int W, H;
        /// <summary>
        /// Cut pieces keyed by their packed source rectangle; see Piece.
        /// </summary>
        public readonly Dictionary<long, Texture2D> Pieces = new();
    }

    /// <summary>
    /// Keyed by the texture's native pointer, so each texture gets exactly one reusable background
    /// style.
    /// </summary>
    static readonly Dictionary<IntPtr, GUIStyle> styles = new();
    static readonly Dictionary<string, Art> arts = new();
    /// <summary>
    /// Case-insensitive so ids that differ only in letter case share one cache entry.
    /// </summary>
    static readonly Dictionary<string, Texture2D> icons = new(StringComparer.OrdinalIgnoreCase);
    static Dictionary<string, System.Text.Json.JsonElement> meta;
    static HashSet<string> iconFiles;
    static bool broken;                 // a skin call threw: everything flat from there on
    static bool fontsTried;
    static UnityEngine.Font body, head;

    static void Draw(Rect r, Texture2D t, Color tint)
    {
        // A null cached style is treated like a miss and rebuilt.
        if (!styles.TryGetValue(t.Pointer, out var st) || st == null)
        {
            st = new GUIStyle();
            st.normal.background = t;
            // no border, padding, margin or overflow: the texture fills the rect exactly
            st.border = new RectOffset(0, 0, 0, 0); st.padding = new RectOffset(0, 0, 0, 0);
            st.margin = new RectOffset(0, 0, 0, 0); st.overflow = new RectOffset(0, 0, 0, 0);
            styles[t.Pointer] = st;
        }
        var old = GUI.color;
        GUI.color = tint;
        // The empty label is just a way to paint the style's background; the finally restores the
        // caller's GUI.color even if drawing throws.
        try { GUI.Label(r, "", st); }
        finally { GUI.color = old; }
    }

    // A source-pixel rectangle cut from the art (flipped buffer rows). Cached per rectangle.
    static Texture2D Piece(Art a, int x0, int y0, int x1, int y1)
    {
        // Packs the four coordinates into 16-bit fields, e.g. (2,3,10,12) becomes 2<<48 | 3<<32 |
        // 10<<16 | 12; y1 is cast to uint so it cannot sign-extend over the upper fields.
        long k = ((long)x0 << 48) | ((long)y0 << 32) | ((long)x1 << 16) | (uint)y1;
        if (a.Pieces.TryGetValue(k, out var p)) return p;
        int w = x1 - x0, h = y1 - y0;
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(a.Raw, ((y0 + y) * a.W + x0) * 4, px, y * w * 4, w * 4);
        p = new Texture2D(w, h, TextureFormat.RGBA32, false);
        p.LoadRawTextureData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(px));
        p.Apply(false, false);
        p.hideFlags = HideFlags.HideAndDontSave; p.wrapMode = TextureWrapMode.Clamp; p.filterMode = FilterMode.Bilinear;
        a.Pieces[k] = p;
        return p;
    }

    internal static bool Off => broken;
    static string UiDir => Path.Combine(Plugin.Dir, "ui");
    static string IconDir => Path.Combine(Plugin.Dir, "gicons");
    // body font for panel text, head font for headers, taken from the game's own fonts (Saira, Grenze).
    // Best effort: if they cannot be found this is just Unity's default font.
    internal static UFont Body { get { Fonts(); return body; } }
    internal static UFont Head { get { Fonts(); return head ?? body; } }

    static void Fonts()
    {
        if (fontsTried) return;
        // Set before the attempt, so a failed lookup is never retried on later frames.
        fontsTried = true;
        try
        {
            var all = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<TmpFontAsset>())
                .Select(o => o.TryCast<TmpFontAsset>()).Where(f => f != null).ToList();
            // First TMP asset whose name contains the key and has a readable source font wins;
            // assets that throw on access are skipped.
            UFont Src(string key)
            {
                foreach (var f in all)
                    if (f.name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                        try { var s = f.sourceFontFile; if (s != null) return s; } catch { }
                return null;
            }
            body = Src("Saira");
            head = Src("Grenze");
            // no TMP asset: the typefaces may live on as plain Fonts - same name match
            if (body == null || head == null)
            {
                var fonts = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<UFont>())
                    .Select(o => o.TryCast<UFont>()).Where(f => f != null).ToList();
                // Logs the available names, so a missing typeface can be diagnosed from the log.
                Plugin.Note("unity fonts: " + string.Join(", ", fonts.Select(f => f.name).Distinct()));
                body ??= fonts.FirstOrDefault(f => f.name.IndexOf("Saira", StringComparison.OrdinalIgnoreCase) >= 0);
                head ??= fonts.FirstOrDefault(f => f.name.IndexOf("Grenze", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            Plugin.Note("panel fonts: " + (body?.name ?? "default") + " / " + (head?.name ?? "default"));
        }
        catch (Exception ex) { Plugin.Note("panel fonts unavailable: " + ex.Message); }
    }

    static void LoadMeta()
    {
        // A non-null dictionary marks loading as done, even when both files are missing or broken.
        if (meta != null) return;
        meta = new();
        // Files are read in this order and keys are overwritten, so an entry in meta_skin.json
        // replaces the same name from meta.json.
        foreach (var f in new[] { "meta.json", "meta_skin.json" })
            try
            {
                var p = Path.Combine(UiDir, f);
                if (!File.Exists(p)) continue;
                // Clone detaches each value from the parsed document so it stays usable after the
                // document goes out of scope.
                foreach (var e in JsonDocument.Parse(File.ReadAllText(p)).RootElement.EnumerateObject())
                    meta[e.Name] = e.Value.Clone();
            }
            catch (Exception ex) { Plugin.Note("ui meta " + f + ": " + ex.Message); }
    }

    // straight RGBA bytes, bottom-up rows - exactly what Unity textures want
    static Texture2D Raw(string path, int w, int h)
    {
        var px = File.ReadAllBytes(path);
        // A file whose size does not match w×h×4 is rejected rather than uploaded with the wrong
        // layout.
        if (px.Length != w * h * 4) return null;
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        t.LoadRawTextureData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(px));
        t.Apply(false, false);
        // Keeps the texture out of scene unloads and asset cleanup, since it lives only in these
        // static caches.
        t.hideFlags = HideFlags.HideAndDontSave;           // must survive frames with no strong reference
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;               // linear magnification: large emblems smooth, not pixelated
        return t;
    }

    static Art Get(string name)
    {
        if (broken || name == null) return null;
        if (arts.TryGetValue(name, out var a)) return a;
        a = null;
        try
        {
            LoadMeta();
            if (meta.TryGetValue(name, out var m))
            {
                // Metadata must supply w and h; a missing property throws and is caught below, so
                // the name is cached as missing.
                int w = m.GetProperty("w").GetInt32(), h = m.GetProperty("h").GetInt32();
                // Spaces in art names map to underscores in file names, e.g. "frame top" reads
                // ui/frame_top.rgba.
                string path = Path.Combine(UiDir, name.Replace(' ', '_') + ".rgba");
                if (File.Exists(path))
                {
                    var px = File.ReadAllBytes(path);
                    var tex = px.Length == w * h * 4 ? Raw(path, w, h) : null;
                    if (tex != null)
                    {
                        var bd = Vector4.zero;
                        if (m.TryGetProperty("border", out var b) && b.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            var v = b.EnumerateArray().Select(x => (float)x.GetDouble()).ToArray();
                            // A border array with fewer than four numbers throws here and is
                            // caught, so the art is cached as missing.
                            bd = new Vector4(v[0], v[1], v[2], v[3]);
                        }
                        a = new Art { Tex = tex, Border = bd, Raw = px, W = w, H = h };
                    }
                }
            }
            if (a == null) Plugin.Note("skin art " + name + " missing");
        }
        catch (Exception ex) { Plugin.Note("skin art " + name + ": " + ex.Message); }
        arts[name] = a;                                   // cache the miss too - Get runs every OnGUI
        return a;
    }

    internal static Texture2D Icon(string id)
    {
        if (broken || string.IsNullOrEmpty(id)) return null;
        if (icons.TryGetValue(id, out var t)) return t;
        t = null;
        try
        {
            // The icon folder is listed once, with lowercased base names, so Resolve matches
            // case-insensitively against a fixed set.
            iconFiles ??= Directory.Exists(IconDir)
                ? new HashSet<string>(Directory.GetFiles(IconDir, "*.rgba").Select(f => Path.GetFileNameWithoutExtension(f).ToLowerInvariant()))
                : new HashSet<string>();
            var hit = Resolve(id.ToLowerInvariant());
            // Icons are always read as 64×64; any other file size makes Raw return null, and that
            // null is cached.
            if (hit != null) t = Raw(Path.Combine(IconDir, hit + ".rgba"), 64, 64);
        }
        catch (Exception ex) { Plugin.Note("icon " + id + ": " + ex.Message); }
        icons[id] = t;
        return t;
    }

    // Upstream ids to this game's icon names. Badges run bdg_<who> against icon_con_<who>; when
    // there is no exact file, a name sharing the stem before its "_s" suffix will do.
    // Upgrades are upg_<key>[_<n>] against icon_<key>[_<n>]; when their own picture is not in the
    // build they borrow "add icon" - the plus cap.
    static string Resolve(string id)
    {
        // Candidates tried exactly, in order: the id itself, "icon_" plus the id, then the
        // con-prefixed forms added below.
        var pre = new[] { id, "icon_" + id };
        var list = new List<string>(pre);
        if (id.StartsWith("bdg_")) list.Add("icon_con_" + id.Substring(4));
        if (id.StartsWith("con_")) list.Add("icon_" + id);
        foreach (var q in list) if (iconFiles.Contains(q)) return q;
        if (id.StartsWith("bdg_") || id.StartsWith("con_"))
        {
            string stem = "icon_con_" + id.Substring(4);                  // match without the "_s" suffix
            // E.g. "bdg_foo_s2" gives stem "icon_con_foo_s2"; cutting at the last "_s" leaves
            // "icon_con_foo", and any file starting with that matches. A cut of 0 or -1 skips this
            // step, as does an "_s" that starts a word, as in "_shoota", rather than a suffix.
            int cut = stem.LastIndexOf("_s");
            if (cut > 0 && stem.Substring(cut + 2).All(char.IsDigit))
            {
                // HashSet order is unspecified, so with several prefix matches the chosen file is
                // whichever enumerates first.
                var hit = iconFiles.FirstOrDefault(f => f.StartsWith(stem.Substring(0, cut)));
                if (hit != null) return hit;
            }
        }
        if (id.StartsWith("upg_") || id.StartsWith("res_"))
        {
            if (id.Contains("moremodels")) return iconFiles.Contains("icon_upgradeslot_addunit") ? "icon_upgradeslot_addunit" : null;
            var bits = id.Split('_');
            // For "upg_a_b_c_d", bits has five words, so the stems tried are "icon_upg_a_b_c" and
            // then "icon_upg_a_b"; ids of three words or fewer skip the loop.
            for (int cut = bits.Length - 1; cut >= 3; cut--)   // drop trailing words one at a time
            {                                 // stems are prefix families, so try the longer first
                string stem = "icon_" + string.Join("_", bits.Take(cut));
                var hit = iconFiles.FirstOrDefault(f => f.StartsWith(stem));
                if (hit != null) return hit;
            }
            // Upgrade and resource ids with no match fall back to the generic add-icon file if it
            // exists; other ids give null.
            return iconFiles.Contains("icon_upgradeslot_addicon") ? "icon_upgradeslot_addicon" : null;
        }
        return null;
    }

    /// <summary>
    /// Null for any faction outside these four.
    /// </summary>
    internal static string Prefix(Faction f) => f switch
    {
        Faction.FACTION_SM => "SM", Faction.FACTION_ORK => "ORK",
        Faction.FACTION_NEC => "NEC", Faction.FACTION_ADM => "ADM", _ => null,
    };

    /// <summary>
    /// Also covers FACTION_IMPERIUM, which Prefix does not; null otherwise.
    /// </summary>
    internal static string Symbol(Faction f) => f switch
    {
        Faction.FACTION_SM  => "factionsymbol_spm_m", Faction.FACTION_ORK => "factionsymbol_ork_m",
        Faction.FACTION_NEC => "factionsymbol_nec_m", Faction.FACTION_ADM => "factionsymbol_adm_m",
        Faction.FACTION_IMPERIUM => "factionsymbol_imp_m", _ => null,
    };

    // Stretch the whole art to a rectangle. False = art missing or drawing failed: draw flat.
    internal static bool Stretch(Rect r, string name, Color tint)
    {
        var a = Get(name);
        if (a == null || broken) return false;
        // Layout and input events skip drawing but still report success, so callers do not paint a
        // flat fallback on those passes.
        if (Event.current != null && Event.current.type != EventType.Repaint) return true;
        try { Draw(r, a.Tex, tint); }
        catch (Exception ex) { broken = true; Plugin.Note("skin drawing unavailable, flat panels: " + ex.Message); return false; }
        return true;
    }

    // Nine-slice: corners keep their source pixels at the given scale (shrunk further only if the
    // box is too small), edges stretch, the middle stretches.
    internal static bool Nine(Rect r, string name, float scale, Color tint, Vector4? overrideBorder = null)
    {
        var a = Get(name);
        if (a == null || broken) return false;
        if (Event.current != null && Event.current.type != EventType.Repaint) return true;
        try
        {
            // An override border replaces the art's own insets entirely; each inset is rounded to
            // whole source pixels.
            int l = Mathf.Clamp(Mathf.RoundToInt((overrideBorder ?? a.Border).x), 0, a.W - 1);
            // clamped to the art: a border may be larger than the whole art
            int b = Mathf.Clamp(Mathf.RoundToInt((overrideBorder ?? a.Border).y), 0, a.H - 1);
            // Right and top are clamped against what left and bottom leave, so at least one source
            // column and row remain for the middle.
            int rr = Mathf.Clamp(Mathf.RoundToInt((overrideBorder ?? a.Border).z), 0, a.W - 1 - l);
            int t = Mathf.Clamp(Mathf.RoundToInt((overrideBorder ?? a.Border).w), 0, a.H - 1 - b);
            float cl = l * scale, cb = b * scale, cr = rr * scale, ct = t * scale;
            // Scaled corners that exceed the box shrink proportionally. E.g. 8px insets at scale 2
            // give 16+16=32 on a 20-wide box, so both scale by 0.625 to 10.
            if (cl + cr > r.width) { float s = r.width / (cl + cr); cl *= s; cr *= s; }
            if (ct + cb > r.height) { float s = r.height / (ct + cb); ct *= s; cb *= s; }
            float[] xs = { r.x, r.x + cl, r.xMax - cr, r.xMax };
            // E.g. W=64 with l=rr=8 gives source columns 0,8,56,64.
            int[] us = { 0, l, a.W - rr, a.W };                // source columns, leftmost first
            float[] ys = { r.y, r.y + ct, r.yMax - cb, r.yMax };   // rows, GUI space (top first)
            // Textures are bottom-up, so the top GUI band maps to the highest texture rows: with
            // H=32 and t=b=6 this gives 32,26,6,0.
            int[] ws = { a.H, a.H - t, b, 0 };                     // ...and their flipped texture rows
            for (int col = 0; col < 3; col++)
                for (int row = 0; row < 3; row++)
                {
                    float x0 = xs[col], y0 = ys[row], x1 = xs[col + 1], y1 = ys[row + 1];
                    if (x1 - x0 <= .01f || y1 - y0 <= .01f) continue;     // degenerate zero-area
                    int u0 = us[col], u1 = us[col + 1];
                    if (u1 <= u0 || ws[row] <= ws[row + 1]) continue;     // degenerate: zero source pixels
                    // A cell covering the whole art reuses the full texture instead of caching a
                    // copy.
                    var piece = u0 == 0 && ws[row + 1] == 0 && u1 == a.W && ws[row] == a.H
                        ? a.Tex : Piece(a, u0, ws[row + 1], u1, ws[row]);
                    Draw(new Rect(x0, y0, x1 - x0, y1 - y0), piece, tint);
                }
        }
        catch (Exception ex) { broken = true; Plugin.Note("skin drawing unavailable, flat panels: " + ex.Message); return false; }
        return true;
    }

    // Emblems and icons: fit the art into the box with its aspect ratio kept, centered.
    internal static void Pic(Rect r, Texture2D t, Color? tint = null)
    {
        if (t == null) return;
        // Unlike Stretch and Nine, this returns nothing, so there is no fallback signal; drawing
        // errors are swallowed and do not set the broken flag.
        if (Event.current != null && Event.current.type != EventType.Repaint) return;
        // anything wider than tall must not overflow the box
        float w = Mathf.Min(r.width, r.height * t.width / Mathf.Max(1f, t.height));
        float h = w * t.height / Mathf.Max(1f, t.width);
        var box = new Rect(r.x + (r.width - w) / 2f, r.y + (r.height - h) / 2f, w, h);
        try { Draw(box, t, tint ?? Color.white); } catch { }
    }
}
