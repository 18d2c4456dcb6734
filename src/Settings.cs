/*
 * Saves which panels are shown and which are folded to a text file in the plugin folder, and
 * restores them at start. Load reads key=value lines into the panel switches and the folded set,
 * then stores a snapshot. Tick compares a fresh snapshot with it once a second and writes only
 * when they differ, so Load must run before Tick, or the first check rewrites the file with
 * defaults.
 */
using System.IO;
using UnityEngine;

namespace Dow4Observer;

// Which panels are on screen and which are folded. The next replay opens the same way.
internal static class Settings
{
    private static string PathFor => Path.Combine(Plugin.Dir, "panels.txt");
    private static string last;

    /// <summary>
    /// Folded names pass through a sorted set, so the same panels always give the same text and no
    /// change is seen where none happened.
    /// </summary>
    private static string Snapshot() =>
        $"bar={Hud.Visible}\nfeed={Observe.FeedOn}\nstats={Observe.StatsOn}\nresearch={Research.Enabled}\ninspect={Inspect.Enabled}\nhidehud={NativeHud.Hide}\nfolded={string.Join("|", new System.Collections.Generic.SortedSet<string>(Hud.collapsed))}\n";

    internal static void Load()
    {
        try
        {
            // Without a file, the current defaults become the snapshot, so nothing is written
            // until a panel changes.
            if (!File.Exists(PathFor)) { last = Snapshot(); return; }
            var kv = new System.Collections.Generic.Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.ReadAllLines(PathFor))
            {
                int eq = raw.IndexOf('=');
                // Lines with no key before '=' are ignored.
                if (eq <= 0) continue;
                string k = raw.Substring(0, eq).Trim();
                string v = raw.Substring(eq + 1).Trim();
                if (k == "folded")
                {
                    // Folded names are added to whatever is already folded; nothing is unfolded.
                    foreach (var f in v.Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries))
                        Hud.collapsed.Add(f);
                    continue;
                }
                // Values other than true or false, in any case, are skipped and leave that panel
                // as it is.
                if (bool.TryParse(v, out bool b)) kv[k] = b;
            }
            if (kv.TryGetValue("bar", out var bar)) Hud.Visible = bar;
            if (kv.TryGetValue("feed", out var feed)) Observe.FeedOn = feed;
            if (kv.TryGetValue("stats", out var stats)) Observe.StatsOn = stats;
            if (kv.TryGetValue("research", out var res)) Research.Enabled = res;
            if (kv.TryGetValue("inspect", out var ins)) Inspect.Enabled = ins;
            if (kv.TryGetValue("hidehud", out var hidden)) NativeHud.Hide = hidden;
            Plugin.Note("panels restored: " + Snapshot().Replace("\n", " ").Trim());
        }
        catch (System.Exception e) { Plugin.Note("panels load failed: " + e.Message); }
        // Set after both success and failure, so the restored state is the baseline that Tick
        // compares against.
        last = Snapshot();
    }

    private static float nextCheck;

    // Checks at most once a second. Only a changed panel touches the disk.
    internal static void Tick()
    {
        if (Time.realtimeSinceStartup < nextCheck) return;
        nextCheck = Time.realtimeSinceStartup + 1f;
        string now = Snapshot();
        if (now == last) return;
        last = now;
        try { File.WriteAllText(PathFor, now); } catch { }
    }
}
