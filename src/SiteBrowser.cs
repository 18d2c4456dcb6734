/*
 * Fetches pages of shared replays from the replay site's JSON API on a background task and keeps
 * the results, total and a status line in static fields for the interface to read. Fetch replaces
 * Items and Total as a whole when a page arrives. Download saves one replay into the local replay
 * folder under the name LocalPath builds, and Have checks that name to tell whether the replay is
 * already there. Busy allows one list request at a time, and a set of ids allows one download per
 * replay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;

namespace Dow4Observer;

// The replays people share on the replay site, listed, filtered and
// downloaded without leaving the game.
internal sealed class SiteReplay
{
    public string Id = "", Map = "", Version = "", Title = "", Balance = "", Download = "";
    public int Duration, WinnerTeam;
    /// <summary>
    /// Seconds since the Unix epoch, as LocalPath reads it; 0 when the site gives none.
    /// </summary>
    public double Played;
    public bool Spectator;
    public List<ReplayPlayer> Players = new();
}

internal static class SiteBrowser
{
    /// <summary>Read once; DOW4OBSERVER_SITE points the plugin at another site, such as a stand-in on this machine.</summary>
    internal static readonly string Base = Environment.GetEnvironmentVariable("DOW4OBSERVER_SITE") ?? "https://replays.example/dow4/replays";
    internal const int Per = 12;
    private static HttpClient http;

    internal static int Total, Page = 1;
    internal static string Query = "";
    internal static string Status = "";
    internal static List<SiteReplay> Items = new();
    internal static bool Busy;

    /// <summary>
    /// One client is created on first use and shared by all requests, with a 30 second timeout.
    /// </summary>
    private static HttpClient Http()
    {
        if (http != null) return http;
        http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Dow4Observer/" + Plugin.Version);
        return http;
    }

    /// <summary>
    /// Ceiling division with at least one page: 25 replays give (25 + 11) / 12 = 3 pages.
    /// </summary>
    internal static int Pages => Math.Max(1, (Total + Per - 1) / Per);

    internal static void Fetch(int page)
    {
        // A call made while a request runs is dropped, not queued.
        if (Busy) return;
        Busy = true;
        Status = "loading shared replays...";
        // The query is copied before the task starts, so the URL and the status text agree even if
        // Query changes meanwhile.
        string q = Query;
        _ = Task.Run(async () =>
        {
            try
            {
                // The search term is URL-escaped and sent only when not empty.
                string url = $"{Base}/api/replays?per={Per}&page={page}"
                    + (q.Length > 0 ? "&q=" + System.Uri.EscapeDataString(q) : "");
                string body = await Http().GetStringAsync(url);
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var list = new List<SiteReplay>();
                // A missing replays array throws and ends in the failure status, leaving Items as
                // they were.
                foreach (var e in root.GetProperty("replays").EnumerateArray())
                {
                    var s = new SiteReplay
                    {
                        Id = Str(e, "id"), Map = Str(e, "map"), Version = Str(e, "version"),
                        Title = Str(e, "title"), Balance = Str(e, "balance"),
                        Download = Str(e, "download"), Duration = Int(e, "duration"),
                        WinnerTeam = Int(e, "winner_team"),
                        Played = e.TryGetProperty("played", out var pp) && pp.ValueKind == JsonValueKind.Number ? pp.GetDouble() : 0,
                        Spectator = e.TryGetProperty("spectator", out var sp) && sp.ValueKind == JsonValueKind.True,
                    };
                    if (e.TryGetProperty("players", out var pl))
                        foreach (var o in pl.EnumerateArray())
                            s.Players.Add(new ReplayPlayer { Name = Str(o, "name"), Faction = Str(o, "faction"), Team = Int(o, "team") });
                    // Entries without an id, or whose download link is not under Base, are left
                    // out of the list.
                    if (s.Id.Length > 0 && s.Download.StartsWith(Base + "/", StringComparison.Ordinal)) list.Add(s);
                }
                // Items gets a new list, so code still holding the old list keeps a complete one.
                Items = list;
                Total = Int(root, "total");
                Page = page;
                Status = Total == 0 ? (q.Length > 0 ? $"no shared replays match \"{q}\"" : "no shared replays yet")
                    : $"{Total} shared replays on {Base.Replace("https://", "")}";
            }
            catch (System.Exception e) { Status = "could not reach the replay site: " + e.Message; Plugin.Note("site list: " + e.Message); }
            finally { Busy = false; }
        });
    }

    private static string Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Missing, non-number or out-of-range values give 0.
    /// </summary>
    private static int Int(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : 0;

    private static readonly HashSet<string> downloading = new();

    internal static string LocalPath(SiteReplay s)
    {
        // Only the letters and digits of the map name are kept, or of "match" when it is null:
        // "Ruined Keep" becomes RuinedKeep.
        string map = new((s.Map ?? "match").Where(char.IsLetterOrDigit).ToArray());
        var when = System.DateTimeOffset.FromUnixTimeMilliseconds((long)(s.Played * 1000)).LocalDateTime;
        // The name joins local play time to the minute, the map and the site id, so Have finds a
        // replay downloaded earlier. Characters a file name cannot hold, such as path separators,
        // are dropped from the id, so the file stays in the replay folder.
        string id = string.Concat(s.Id.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(Plugin.ReplayDir, $"{when:yyyy-MM-dd_HH-mm}_{map}_site-{id}.replay");
    }

    internal static bool Have(SiteReplay s) => File.Exists(LocalPath(s));
    internal static bool IsDownloading(SiteReplay s) { lock (downloading) return downloading.Contains(s.Id); }

    // Pulled from the site and dropped into the replay folder. Whatever it goes on to
    // do, it is a file in that folder afterwards.
    internal static void Download(SiteReplay s, System.Action<string> done)
    {
        // Add fails for an id already downloading, so a repeated click returns without a second
        // request.
        lock (downloading) { if (!downloading.Add(s.Id)) return; }
        Status = "downloading " + s.Map + "...";
        _ = Task.Run(async () =>
        {
            string path = LocalPath(s);
            try
            {
                var data = await Http().GetByteArrayAsync(s.Download);
                // Data that is empty, one byte long or not starting with '{' is refused before
                // anything is written.
                if (data.Length < 2 || data[0] != '{')
                    throw new System.Exception("the site did not send a replay file");
                // The bytes go to a .part file first and are then moved into place, so the final
                // path never holds a half-written replay.
                string tmp = path + ".part";
                File.WriteAllBytes(tmp, data);
                // An existing copy is replaced.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                Status = "saved " + Path.GetFileName(path);
                // The callback runs on the background task's thread, not Unity's main thread.
                done?.Invoke(path);
            }
            catch (System.Exception e) { Status = "download failed: " + e.Message; Plugin.Note("site download: " + e.Message); }
            finally { lock (downloading) downloading.Remove(s.Id); }
        });
    }
}
