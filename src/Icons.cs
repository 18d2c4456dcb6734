/*
 * Resolves a unit identifier and sub-faction to a portrait key and turns that key into a cached
 * texture. KeyFor builds its key set once from the .rgba file names, then tries keys from most to
 * least specific. Get reads the .rgba bytes as a square RGBA32 texture, switches for good to
 * decoding the .png when raw loading throws, and turns portraits off if that throws too. All state
 * is static, so the key set, the caches and the mode last for the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Dow4Observer;

internal static class Icons
{
    /// <summary>
    /// Filled on the first KeyFor call from .rgba names only, so files added later are never seen.
    /// </summary>
    private static HashSet<string> available;
    /// <summary>
    /// Also stores null results, so a key that failed once is never read again.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> loaded = new();
    /// <summary>
    /// Only moves forward: the first raw failure sets 1 and a PNG failure sets 99.
    /// </summary>
    private static int mode = -1;          // -1 untried, 0 raw, 1 png, 99 unavailable
    private static readonly HashSet<string> missing = new();
    internal static string KeyFor(string identifier, string subFaction)
    {
        if (available == null)
        {
            available = new HashSet<string>(Directory.Exists(Dir)
                ? Directory.GetFiles(Dir, "*.rgba").Select(f => Path.GetFileNameWithoutExtension(f))
                : Array.Empty<string>());
        }
        if (string.IsNullOrEmpty(identifier)) return null;
        // For example, "unit_spm_intercessor_2" gives faction "spm" and token "intercessor",
        // because the token stops at the first character that is not a letter.
        var m = Regex.Match(identifier.ToLowerInvariant(), @"(?:unit_)?(spm|ork|nec|adm|imp)_([a-z]+)");
        if (!m.Success) return null;
        var faction = m.Groups[1].Value; var token = m.Groups[2].Value;
        if (Alias.TryGetValue(token, out var aliased)) token = aliased;
        var sub = (subFaction ?? "").ToLowerInvariant();
        var candidates = new List<string>();
        // A chapter named in the sub-faction is tried first, then br, da and rw in that fixed
        // order; a repeated candidate only costs one extra lookup.
        if (faction == "spm")
        {
            if (sub.Contains("dark") || sub.Contains("_da")) candidates.Add("da");
            if (sub.Contains("raven") || sub.Contains("_br")) candidates.Add("br");
            candidates.AddRange(new[] { "br", "da", "rw" });
        }
        if (faction == "ork" && (sub.Contains("snake") || sub.Contains("_sb"))) candidates.Add("sb");
        foreach (var c in candidates)
            if (available.Contains($"{faction}_{c}_{token}")) return $"{faction}_{c}_{token}";
        if (available.Contains(faction + "_" + token)) return faction + "_" + token;
        foreach (var c in new[] { "br", "da", "sb" })
            if (available.Contains($"{faction}_{c}_{token}")) return $"{faction}_{c}_{token}";
        // This takes the first key of the same faction whose last segment equals the token or
        // starts it. HashSet order is unspecified, so when several keys match, which one wins is
        // not fixed.
        var fuzzy = available.FirstOrDefault(k => k.StartsWith(faction + "_") &&
            (k.EndsWith("_" + token) || token.StartsWith(k.Substring(k.LastIndexOf('_') + 1))));
        if (fuzzy != null) return fuzzy;
        if (missing.Add(identifier)) Plugin.Note($"no portrait for {identifier} (sub {subFaction})");
        return null;
    }


    internal static Texture2D Get(string key)
    {
        if (key == null || mode == 99) return null;
        if (loaded.TryGetValue(key, out var cached)) return cached;
        Texture2D tex = null;
        try
        {
            var path = Path.Combine(Dir, key + ".rgba");
            var raw = File.ReadAllBytes(path);
            // Assumes a square image: 65536 bytes give 16384 pixels, so a side of 128.
            int size = (int)Math.Sqrt(raw.Length / 4);
            var arr = new Il2CppStructArray<byte>(raw);
            if (mode <= 0)
            {
                try
                {
                    tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                    tex.LoadRawTextureData(arr);
                    tex.Apply(false, false);
                    mode = 0;
                }
                catch (Exception e)
                {
                    Plugin.Note("raw texture load unavailable: " + e.Message);
                    mode = 1;
                    tex = null;
                }
            }
            // On the call where raw loading first fails, control falls straight through to the PNG
            // attempt.
            if (tex == null && mode == 1)
            {
                try
                {
                    var png = new Il2CppStructArray<byte>(File.ReadAllBytes(Path.Combine(Dir, key + ".png")));
                    // The 2x2 size is only a starting size, since LoadImage resizes the texture to
                    // the decoded image.
                    tex = new Texture2D(2, 2);
                    ImageConversion.LoadImage(tex, png);
                }
                catch (Exception e)
                {
                    Plugin.Note("png load unavailable, portraits off: " + e.Message);
                    mode = 99;
                    tex = null;
                }
            }
            if (tex != null) { tex.hideFlags = HideFlags.HideAndDontSave; tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear; }
        }
        catch (Exception e) { Plugin.Note("portrait " + key + " failed: " + e.Message); }
        loaded[key] = tex;
        return tex;
    }

    private static string Dir => Path.Combine(Plugin.Dir, "icons");

    /// <summary>
    /// Rewrites the token captured by the regex into the token used in file names, before any key
    /// lookup.
    /// </summary>
    private static readonly Dictionary<string, string> Alias = new()
    {
        ["asintercessor"] = "assaultintercessor", ["infiltrat"] = "infiltrator", ["eradic"] = "eradicator",
        ["dreadnoughtrdm"] = "dreadnought", ["repulsorexec"] = "repulsor", ["chflibruniq"] = "chflibriuniq",
        ["skimarshaluniq"] = "skimarshal", ["skivanguard"] = "skivangaurd", ["tchpriestuniq"] = "magos",
        ["chronomancuniq"] = "chronomancer", ["skorpekhlduniq"] = "skorpekhlord", ["tristalker"] = "triarchstalker",
        ["choppaboy"] = "chopaboy", ["deffkopta"] = "defkopta", ["warbossuniq"] = "warboss", ["bbossuniq"] = "beastboss",
        ["wurrboybase"] = "wurrboy", ["wurrboyjaw"] = "wurrboy", ["guardsman"] = "guardsman",
        ["phoboscptuniq"] = "cyrus", ["asintjumppack"] = "assaultintercessorjumppack",
        ["chflibribase"] = "chflibriuniq"
    };
}
