/*
 * Resolves a sprite by name, first from the game's loaded sprites and otherwise by building one
 * from a raw pixel file described in a JSON sheet. Get checks its own cache, then a one-time index
 * of every loaded Sprite, then calls FromFile. Every outcome is stored in made, including null, so
 * each name is resolved only once per run. FromFile loads the JSON sheet once, and after its first
 * exception it returns null for every later name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace Dow4Observer;

// The panel art.  Two sources, tried in order:
//
//   1.  LIVE.  Sprites the game has already loaded are found by a cached name
//       scan (one FindObjectsOfTypeAll) and reused.
//
//   2.  FILES.  ui\<name>.rgba is the pixels, ui\meta.json the sizes and
//       borders.
internal static class UiArt
{
    /// <summary>
    /// Holds the final answer for each name, null included, so a missing name never triggers
    /// another scan or file read.
    /// </summary>
    private static readonly Dictionary<string, Sprite> made = new();
    /// <summary>
    /// Stays null until the first cache miss, so sprites loaded after that scan are never indexed.
    /// </summary>
    private static Dictionary<string, Sprite> live;
    private static Dictionary<string, JsonElement> meta;
    private static bool createBroken;

    private static string Dir { get { return Path.Combine(Plugin.Dir, "ui"); } }

    internal static Sprite Get(string name)
    {
        Sprite hit;
        if (made.TryGetValue(name, out hit))
            return hit;

        if (live == null)
        {
            // The first sprite found under a name wins.
            live = new Dictionary<string, Sprite>();
            var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Sprite>());
            for (int i = 0; i < all.Length; i++)
            {
                Sprite sp = all[i].TryCast<Sprite>();
                if (sp != null && !live.ContainsKey(sp.name))
                    live[sp.name] = sp;
            }
        }

        // A Unity object that has been destroyed compares equal to null, so a stale index entry
        // falls through to the file path.
        if (live.TryGetValue(name, out hit) && hit != null)
        {
            made[name] = hit;
            return hit;
        }

        hit = FromFile(name);
        made[name] = hit;
        Plugin.Note("ui art " + name + ": " + (hit == null ? "missing" : "from file"));
        return hit;
    }

    private static Sprite FromFile(string name)
    {
        if (createBroken) return null;
        try
        {
            if (meta == null)
            {
                meta = new Dictionary<string, JsonElement>();
                string mpath = Path.Combine(Dir, "meta.json");
                if (File.Exists(mpath))
                    foreach (JsonProperty p in JsonDocument.Parse(File.ReadAllText(mpath)).RootElement.EnumerateObject())
                        meta[p.Name] = p.Value.Clone();
            }

            JsonElement m;
            if (!meta.TryGetValue(name, out m))
                return null;

            int w = m.GetProperty("w").GetInt32();
            int h = m.GetProperty("h").GetInt32();
            // On disk, spaces in the name become underscores.
            string file = Path.Combine(Dir, name.Replace(' ', '_') + ".rgba");
            if (!File.Exists(file)) return null;
            byte[] rgba = File.ReadAllBytes(file);
            if (rgba.Length != w * h * 4) return null;

            // RGBA32 without mipmaps; LoadRawTextureData copies the bytes
            // straight in.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // The file must hold w*h*4 bytes, so a 64x32 entry needs 8192.
            tex.LoadRawTextureData(rgba);
            tex.Apply(false, false);
            // These flags keep the texture from being saved and from being unloaded by Unity's
            // unused-asset cleanup.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;

            Vector4 border = Vector4.zero;
            JsonElement b;
            if (m.TryGetProperty("border", out b) && b.ValueKind == JsonValueKind.Array)
            {
                var f = b.EnumerateArray().Select(x => (float)x.GetDouble()).ToArray();
                // Unity reads a sprite border as left, bottom, right, top, in pixels.
                border = new Vector4(f[0], f[1], f[2], f[3]);
            }
            Sprite sp = Sprite.Create(tex, new Rect(0, 0, w, h),
                new Vector2(0.5f, 0.5f), 100.0f, 0, SpriteMeshType.FullRect, border);
            sp.hideFlags = HideFlags.HideAndDontSave;
            sp.name = name;
            return sp;
        }
        catch (Exception e)
        {
            // This single flag turns off file building for every name that has not yet been
            // resolved.
            createBroken = true;
            Plugin.Note("cannot build sprite " + name + ": " + e.Message);
            return null;
        }
    }
}
