/*
 * Runs the add-on every frame and draws its screens. Update runs throttled timers for the
 * replay-watch check, observer data scans, detecting when a live battle ends and autosaving. It
 * also reads the function keys that toggle panels, and it starts a chosen replay load a few frames
 * after the replay was picked. OnGUI times itself and calls DrawGui, which draws the replay HUD
 * and observer panels. When the F10 window is open, DrawGui draws either the in-battle replay
 * controls or the replay list. The list has a local tab built from the replay folder and
 * ReplayIndex metadata, and an online tab fed by SiteBrowser, each paged twelve rows at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KingArt.Application;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Dow4Observer;

// The search box is a button that toggles typing; while it is open the letters are read
// from the keyboard directly.
public class Browser : MonoBehaviour
{
    /// <summary>
    /// Whether the F10 window is open; opening it rescans the replay folder.
    /// </summary>
    private bool show;
    /// <summary>
    /// True only while a live, non-watched battle was running at the last check, so that a live
    /// battle ending can be told apart from a replay ending.
    /// </summary>
    private bool liveWasRunning;
    private float nextObserve;
    private float nextWatchCheck;
    private float nextLiveCheck;
    private string status = "";
    private string pendingWatch;
    private float watchCooldown;
    /// <summary>
    /// Counts Update frames since a replay was queued in pendingWatch; reset when the load starts.
    /// </summary>
    private int pendingFrames;
    private List<string> files = new();
    /// <summary>
    /// The first autosave attempt comes 30 seconds after startup; later attempts are rescheduled
    /// from the cost of each save.
    /// </summary>
    private float nextAuto = 30f;
    private bool online;
    private bool searching;
    private string search = "";
    private float nextIndexPoll;
    /// <summary>
    /// Set by the download callback and consumed by Update, which does the folder rescan there.
    /// </summary>
    private volatile bool refreshWanted;
    /// <summary>
    /// Cache keys for localRows: the search text and the exact list instance they were built from.
    /// </summary>
    private string rowsSearch;
    private List<string> rowsFiles;
    private List<(string path, ReplayMeta meta, System.DateTime time)> localRows = new();
    /// <summary>
    /// Zero-based page of the local tab only; the online tab uses SiteBrowser.Page.
    /// </summary>
    private int page;
    private bool styled;
    /// <summary>
    /// Last logged GUI error message, so the same failure repeating each frame is logged once.
    /// </summary>
    private string lastError;

    // Cost of the GUI pass itself, logged every 30 seconds as the average and worst repaint
    // together with the worst data scan.
    static readonly System.Diagnostics.Stopwatch guiWatch = new();
    static double guiMax, guiSum;
    static double tickMax;
    static int guiN;
    static float nextPerf;

    /// <summary>
    /// Builds a new list, newest write time first; the new instance is what tells DrawBrowser to
    /// rebuild its rows.
    /// </summary>
    private void Refresh() => files = Directory.GetFiles(Plugin.ReplayDir, "*.replay").OrderByDescending(f => File.GetLastWriteTime(f)).ToList();

    /// <summary>
    /// Order matters: the watch check and auto-apply run before observer scans, and a queued load
    /// runs before the live-battle check sees the new state.
    /// </summary>
    private void Update()
    {
        // If the watch check throws, replay-watch mode is switched off rather than retried every
        // quarter second.
        if (Time.realtimeSinceStartup >= nextWatchCheck) { nextWatchCheck = Time.realtimeSinceStartup + 0.25f; try { AutoSave.WatchCheck(); } catch (Exception e) { AutoSave.Watching = false; Plugin.Note("watch check failed, replay mode off: " + e.Message); } }
        try { ReplayControl.AutoApply(); } catch (Exception e) { Plugin.Note("observer auto-apply failed: " + e.Message); }
        if (Observer.On && Time.realtimeSinceStartup >= nextObserve)
        {
            nextObserve = Time.realtimeSinceStartup + 0.25f;
            try { var pu = System.Diagnostics.Stopwatch.StartNew(); Observe.Tick(ReplayControl.Game()); TickTime(pu.Elapsed.TotalMilliseconds); } catch (Exception e) { Plugin.Note("observe tick: " + e.Message); }
        }
        if (show) { try { PollSearch(); } catch (Exception e) { Plugin.Note("search keys: " + e.Message); searching = false; } }
        if (refreshWanted) { refreshWanted = false; Refresh(); }
        // The load runs on the fourth Update after Watch queued it, outside the GUI pass.
        if (pendingWatch != null && ++pendingFrames > 3)
        {
            var f = pendingWatch; pendingWatch = null; pendingFrames = 0;
            try
            {
                // Watch state is reset before the load call, so a failing load call can turn
                // Watching back off in the catch.
                AutoSave.Watching = true; AutoSave.WatchSeen = false; AutoSave.WatchBattle = 0;
                AutoSave.WatchSince = Time.realtimeSinceStartup;
                AutoSave.WatchScenario = AutoSave.ScenarioOf(f);
                AutoSave.WatchFile = f;
                ReplayControl.ResetForNewReplay();
                Plugin.Run("LoadServerReplay", f, StreamKey(f));
            }
            catch (Exception e) { AutoSave.Watching = false; status = "load failed: " + e.Message; Plugin.Note("load failed: " + e); }
        }
        if (Time.realtimeSinceStartup >= nextLiveCheck)
            try
            {
                nextLiveCheck = Time.realtimeSinceStartup + 0.5f;
                var g = ReplayControl.Game();
                KillLog.Bind(g);
                bool running = g != null && g.IsBattleRunning;
                // A live battle that just stopped forces nextAuto to zero, so the save check below
                // runs in this same Update unless AutoSave is busy.
                if (liveWasRunning && !running && !AutoSave.Watching) { nextAuto = 0; Plugin.Note("battle over, saving the replay now"); }
                liveWasRunning = running && !AutoSave.Watching;
            }
            catch { }
        if (AutoSave.Saved) { AutoSave.Saved = false; if (show) Refresh(); }
        // While a save is in progress, the next attempt is pushed half a second out instead of
        // starting another.
        if (Time.realtimeSinceStartup >= nextAuto && AutoSave.Busy) nextAuto = Time.realtimeSinceStartup + 0.5f;
        if (Time.realtimeSinceStartup >= nextAuto)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { AutoSave.Tick(); } catch (Exception e) { Plugin.Note("autosave error: " + e.Message); }
            float cost = (float)sw.Elapsed.TotalSeconds; // an expensive save pushes the next one further out
            // The wait is 250 times the save cost, kept between 20 and 90 seconds. A 0.1 s save
            // waits 25 s, a 0.04 s save gets the 20 s floor, and a 0.5 s save is capped at 90 s.
            nextAuto = Time.realtimeSinceStartup + Mathf.Clamp(cost * 250f, 20f, 90f);
        }
        // Each key toggles once per press, because only wasPressedThisFrame is checked.
        var k = Keyboard.current;
        if (k != null && k[Key.F9].wasPressedThisFrame) Hud.Visible = !Hud.Visible;
        if (k != null && k[Key.F3].wasPressedThisFrame) { Observe.FeedOn = !Observe.FeedOn; Plugin.Note("event feed: " + Observe.FeedOn); }
        if (k != null && k[Key.F4].wasPressedThisFrame) { Observe.StatsOn = !Observe.StatsOn; Plugin.Note("stats panel: " + Observe.StatsOn); }
        if (k != null && k[Key.F5].wasPressedThisFrame) { Research.Enabled = !Research.Enabled; Plugin.Note("research panel: " + Research.Enabled); }
        if (k != null && k[Key.F6].wasPressedThisFrame) { Inspect.Enabled = !Inspect.Enabled; Plugin.Note("inspect: " + Inspect.Enabled); }
        // Inspector clicks are read every frame while both the observer and the inspector are on,
        // not only on key presses.
        if (Observer.On && Inspect.Enabled) try { Inspect.Clicks(ReplayControl.Game()); } catch (Exception e) { Plugin.Note("inspect click: " + e.Message); }
        if (k != null && k[Key.F7].wasPressedThisFrame) { NativeHud.Hide = !NativeHud.Hide; Plugin.Note("hide game hud: " + NativeHud.Hide); }
        Settings.Tick();
        // The inner try keeps a spectator failure from skipping NativeHud.Tick. That tick gets
        // true only with the observer on, a running battle and its system actors ready.
        try { try { Spectator.Tick(); } catch (Exception e) { Plugin.Note("spectator tick: " + e.Message); } var g = Observer.On ? ReplayControl.Game() : null; NativeHud.Tick(g != null && g.IsBattleRunning && g.BattleView != null && g.BattleView.SystemActorsReady); } catch (Exception e) { Plugin.Note("native hud tick: " + e.Message); }
        // Ugui keeps ticking while Ugui.Active even when the observer is off.
        if (Observer.On || Ugui.Active)
            try { Ugui.Tick(ReplayControl.Game(), Hud.Visible); }
            catch (Exception e) { Plugin.Note("ugui tick: " + e.Message); }
        if (k != null && k[Key.F10].wasPressedThisFrame) { show = !show; if (show) Refresh(); }
    }

    /// <summary>
    /// Seconds to m:ss; 125 gives "2:05", and zero or negative gives an empty cell.
    /// </summary>
    static string Mmss(int s) => s > 0 ? $"{s / 60}:{s % 60:00}" : "";

    /// <summary>
    /// Faction codes shown with a display name; any other code, or a null one, gets no label.
    /// </summary>
    static Dictionary<string, string> Fac = new()
    { { "adm", "AdMech" }, { "nec", "Necrons" }, { "ork", "Orks" }, { "spm", "Marines" } };

    /// <summary>
    /// Groups players by Team in order of first appearance, joins teammates with " + " and teams
    /// with "  vs  ". Example: two one-player teams give "A Orks  vs  B Necrons". A null or empty
    /// list gives "?".
    /// </summary>
    static string Players(List<ReplayPlayer> ps, int winner)
    {
        if (ps == null || ps.Count == 0) return "?";

        var sides = ps.GroupBy(p => p.Team).Select(g => string.Join(" + ", g.Select(p => p.Name + (Fac.TryGetValue(p.Faction ?? "", out var f) ? " <color=#ffffff90>" + f + "</color>" : ""))));
        return string.Join("  vs  ", sides);
    }

    bool Matches(string hay)
    {
        // An empty search matches every row.
        if (search.Length == 0) return true;

        return hay.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Reads typed characters only while the search box is open. Letters are added in lower case,
    /// which is enough because matching ignores case. One character is added per press, with no key
    /// repeat.
    /// </summary>
    private void PollSearch()
    {
        var kb = Keyboard.current;

        if (kb == null || !searching) return;

        bool changed = false;

        for (var key = Key.A; key <= Key.Z; key++)
            if (kb[key].wasPressedThisFrame) { search += ((char)('a' + (key - Key.A))).ToString(); changed = true; }

        // Digit1 through Digit9 are followed by Digit0 in the Key enum, so this range covers all
        // ten digits, with Digit0 mapped to '0'.
        for (var key = Key.Digit1; key <= Key.Digit0; key++)
            if (kb[key].wasPressedThisFrame) { search += (key == Key.Digit0 ? '0' : (char)('1' + (key - Key.Digit1))).ToString(); changed = true; }

        if (kb[Key.Space].wasPressedThisFrame) { search += " "; changed = true; }
        if (kb[Key.Minus].wasPressedThisFrame) { search += "-"; changed = true; }
        if (kb[Key.Backspace].wasPressedThisFrame && search.Length > 0) { search = search[..^1]; changed = true; }

        if (kb[Key.Escape].wasPressedThisFrame) searching = false;
        // Escape and Enter both close typing, but only Enter on the online tab sends the search to
        // the site, starting from page 1.
        if (kb[Key.Enter].wasPressedThisFrame || kb[Key.NumpadEnter].wasPressedThisFrame) searching = false;
        if ((kb[Key.Enter].wasPressedThisFrame || kb[Key.NumpadEnter].wasPressedThisFrame) && online) { SiteBrowser.Query = search.Trim(); SiteBrowser.Fetch(1); }
        // The limit is applied after this frame's characters were added.
        if (search.Length > 40) search = search[..40];

        // Only an edit resets the local page; closing the box keeps it.
        if (changed) page = 0;
    }

    private void DrawBrowser(float k)
    {
        // k scales sizes from a 1080-pixel-high screen. The window is at most 1100k wide and keeps
        // a 40k margin from the right edge.
        float w = Mathf.Min(1100 * k, Screen.width - 40 * k), x = Screen.width - w - 40 * k, y = 160 * k, row = 34 * k, pad = 10 * k;

        // If Hud.Window returns false, nothing else of the browser is drawn this pass.
        if (!Hud.Window(new Rect(x, y, w, row * 18 + pad * 2 + 12 * k), $"Dow4Observer {Plugin.Version} · replays    F10 close", k)) return;

        float cy = y + 46 * k;
        float tabw = 170 * k;

        if (Hud.Tab(new Rect(x + pad, cy, tabw, row - 4), "My replays", k, !online)) { online = false; page = 0; }
        // Switching to the online tab fetches page 1 only when nothing is loaded yet and no fetch
        // is running.
        if (Hud.Tab(new Rect(x + pad * 2 + tabw, cy, tabw, row - 4), "Shared online", k, online))
        { online = true; page = 0; if (SiteBrowser.Items.Count == 0 && !SiteBrowser.Busy) SiteBrowser.Fetch(1); }

        // The search box takes whatever width is left after the two tabs, the padding and the
        // three 110k-wide buttons.
        float sx = x + pad * 3 + tabw * 2, sw = w - (sx - x) - pad * 4 - 110 * k * 3;

        if (Hud.Button(new Rect(sx, cy, sw, row - 4), searching ? "Search: " + search + "_   (Enter)" : search.Length > 0 ? "Search: " + search + "   (click to edit)" : "Search players or maps", k, searching))
            searching = !searching;

        float bx = sx + sw + pad;

        // Online, Refresh re-queries page 1 with the current search; locally it rescans the
        // folder.
        if (Hud.Button(new Rect(bx, cy, 110 * k, row - 4), "Refresh", k)) { if (online) { SiteBrowser.Query = search.Trim(); SiteBrowser.Fetch(1); } else Refresh(); }
        if (Hud.Button(new Rect(bx + 110 * k + pad, cy, 110 * k, row - 4), "Save match", k)) { Plugin.SaveCurrent("manual"); Refresh(); }
        if (Hud.Button(new Rect(bx + (110 * k + pad) * 2, cy, 110 * k, row - 4), "Close", k)) show = false;
        cy += row;

        string ver = ReplayIndex.GameVersion;
        // On the local tab, a non-empty status message from a load attempt takes the place of the
        // replay count.
        string line = online
            ? SiteBrowser.Status
            : string.IsNullOrEmpty(status) ? $"{files.Count} replays in Documents/DawnOfWar4/Replays" + (ReplayIndex.Pending > 0 ? $"   reading {ReplayIndex.Pending}..." : "") : status;
        Hud.Text(new Rect(x + pad, cy, w * 0.7f, row), line, Hud.label);
        // Shows the short version plus the part after the last '+' up to its first '.'; for
        // "1.2+abc.5" that part is "abc".
        if (!string.IsNullOrEmpty(ver)) Hud.Text(new Rect(x + w * 0.7f, cy, w * 0.3f - pad, row), $"<color=#ffffff90>your game: {ReplayIndex.ShortVersion(ver)} ({ver.Split('+').Last().Split('.').FirstOrDefault()})</color>", Hud.label);
        cy += row;

        float cDate = 120 * k, cMap = 160 * k, cLen = 64 * k, cNote = 190 * k;
        // The players column gets all width left after the fixed columns, the button and the gaps.
        float cPl = w - pad * 2 - cDate - cMap - cLen - cNote - 110 * k - pad * 4;
        // Cols draws at the current cy it captures, so callers move cy down themselves after each
        // row.
        void Cols(string date, string map, string players, string len, string note)
        {
            float cx = x + pad;
            Hud.Text(new Rect(cx, cy, cDate, row), date, Hud.label); cx += cDate + pad;
            Hud.Text(new Rect(cx, cy, cMap, row), map, Hud.label); cx += cMap + pad;
            Hud.Text(new Rect(cx, cy, cPl, row), players, Hud.label); cx += cPl + pad;
            Hud.Text(new Rect(cx, cy, cLen, row), len, Hud.label); cx += cLen + pad;
            Hud.Text(new Rect(cx, cy, cNote, row), note, Hud.label);
        }

        Cols("<color=#ffffff90>Played</color>", "<color=#ffffff90>Map</color>", "<color=#ffffff90>Players</color>", "<color=#ffffff90>Length</color>", "<color=#ffffff90>Notes</color>");
        cy += row;

        float bnx = x + w - pad - 110 * k;
        int pages;

        if (!online)
        {
            // Rows are rebuilt once a second, or when the search or the file list changes,
            // not on every GUI pass.
            if (Time.realtimeSinceStartup >= nextIndexPoll || rowsSearch != search || !ReferenceEquals(rowsFiles, files))
            {
                nextIndexPoll = Time.realtimeSinceStartup + 1f;
                rowsSearch = search; rowsFiles = files;
                // Meta may be null while ReplayIndex is still reading a file. Such rows can only
                // match on the file name, while indexed rows also match on map, player names and
                // faction names.
                localRows = files.Select(f => (path: f, meta: ReplayIndex.Get(f), time: SafeTime(f))).Where(r => Matches(Path.GetFileName(r.path) + " " + (r.meta == null ? "" : r.meta.Map + " " + string.Join(" ", r.meta.Players.Select(p => p.Name + " " + (Fac.TryGetValue(p.Faction ?? "", out var f2) ? f2 : ""))))))
                .ToList();
            }

            var vis = localRows;
            // Twelve rows per page, rounded up: 25 rows give 3 pages, and an empty list still
            // gives 1.
            pages = Math.Max(1, (vis.Count + 12 - 1) / 12);
            // Pulls the page back in range when the list shrinks, for example after a narrower
            // search.
            page = Math.Min(page, pages - 1);

            foreach (var (file, m, dateTime) in vis.Skip(page * 12).Take(12))
            {
                string date = dateTime.ToString("MM-dd HH:mm");
                // Three row states: still reading, read with an error shown in red in the notes
                // column, or fully indexed.
                if (m == null) Cols(date, "<color=#ffffff90>reading...</color>", Path.GetFileName(file), "", "");
                else if (m.Error.Length > 0) Cols(date, "?", Path.GetFileName(file), "", "<color=#e04a3a>" + m.Error + "</color>");
                else
                {
                    var note = new List<string>();
                    if (ReplayIndex.Mismatch(m.Version)) note.Add($"<color=#e04a3a>patch {ReplayIndex.ShortVersion(m.Version)} ({m.Version.Split('+').Last().Split('.').FirstOrDefault()})</color>");
                    if (m.Spectators.Count > 0) note.Add("spectated");
                    // Downloaded replays are recognised by "_site-" in their file name.
                    if (file.Contains("_site-")) note.Add("from site");
                    Cols(date, m.Map, Players(m.Players, m.WinnerTeam), Mmss(m.Duration), string.Join(", ", note));
                }

                if (Hud.Button(new Rect(bnx, cy, 110 * k, row - 4), "Watch", k)) Watch(file);
                cy += row;
            }
        }
        else
        {
            // The site already returns one page, so only the first twelve of that page are drawn
            // and the page count comes from the server.
            var batch = SiteBrowser.Items;
            pages = SiteBrowser.Pages;

            foreach (var r in batch.Take(SiteBrowser.Per))
            {
                // Played is in seconds since the Unix epoch; it is scaled to milliseconds and
                // shown in local time.
                string date = DateTimeOffset.FromUnixTimeMilliseconds((long)(r.Played * 1000)).LocalDateTime.ToString("MM-dd HH:mm");
                var note = new List<string>();
                if (ReplayIndex.Mismatch(r.Version)) note.Add($"<color=#e04a3a>patch {ReplayIndex.ShortVersion(r.Version)}</color>");
                if (!string.IsNullOrEmpty(r.Balance)) note.Add($"<color=#f0c860>Dow4Balance #{r.Balance}</color>");
                if (r.Spectator) note.Add("spectated");
                if (!string.IsNullOrEmpty(r.Title)) note.Add(r.Title);

                Cols(date, r.Map, Players(r.Players, r.WinnerTeam), Mmss(r.Duration), string.Join(", ", note));

                // A row shows a busy marker while downloading, Watch once the file is local, and
                // otherwise Download. A finished download only sets refreshWanted, and Update
                // rescans the folder.
                if (SiteBrowser.IsDownloading(r)) Hud.Text(new Rect(bnx, cy, 110 * k, row), "  ...", Hud.label);
                else if (SiteBrowser.Have(r)) { if (Hud.Button(new Rect(bnx, cy, 110 * k, row - 4), "Watch", k)) Watch(SiteBrowser.LocalPath(r)); }
                else if (Hud.Button(new Rect(bnx, cy, 110 * k, row - 4), "Download", k)) SiteBrowser.Download(r, a => refreshWanted = true);

                cy += row;
            }
        }

        // The footer sits at a fixed height, however many rows were drawn.
        cy = y + row * 16 + pad + 12 * k;

        if (online && pages > 1)
        {
            // Online pages are 1-based and each step fetches from the site; the local tab below
            // steps its 0-based page and shows it plus one.
            if (Hud.Button(new Rect(x + pad, cy, 120 * k, row - 4), "< Newer", k) && SiteBrowser.Page > 1) SiteBrowser.Fetch(SiteBrowser.Page - 1);
            Hud.Text(new Rect(x + pad * 2 + 120 * k, cy, 200 * k, row), $"page {SiteBrowser.Page}/{pages}", Hud.label);
            if (Hud.Button(new Rect(x + w - pad - 120 * k, cy, 120 * k, row - 4), "Older >", k) && SiteBrowser.Page < pages) SiteBrowser.Fetch(SiteBrowser.Page + 1);
        }
        else if (!online && pages > 1)
        {
            if (Hud.Button(new Rect(x + pad, cy, 120 * k, row - 4), "< Newer", k) && page > 0) page--;
            Hud.Text(new Rect(x + pad * 2 + 120 * k, cy, 200 * k, row), $"page {page + 1}/{pages}", Hud.label);
            if (Hud.Button(new Rect(x + w - pad - 120 * k, cy, 120 * k, row - 4), "Older >", k) && page < pages - 1) page++;
        }

        if (online) Hud.Text(new Rect(x + w * 0.35f, cy, w * 0.4f, row), "<color=#ffffff90>Downloads go to your Replays folder</color>", Hud.label);
        else if (Plugin.OtherInstalled) Hud.Text(new Rect(x + w * 0.30f, cy, w * 0.45f, row), "<color=#f0c860>Dow4Replays is also installed and stays off. You can delete it.</color>", Hud.label);

        Hud.Text(new Rect(x + pad, cy + row, w - pad * 2, row), "<color=#ffffff90>While watching or spectating:  F3 events   F4 match stats   F5 research   F6 unit inspector   F7 game HUD   F9 observer bar   F10 controls</color>", Hud.label);
    }

    /// <summary>
    /// If the time can't be read, the row sorts as oldest in the list and shows as 01-01 00:00.
    /// </summary>
    static DateTime SafeTime(string f) { try { return File.GetLastWriteTime(f); } catch { return DateTime.MinValue; } }

    /// <summary>
    /// Sets the font sizes once; at 1440 pixels high k is about 1.33, giving size 19. styled is set
    /// first, so a failure is not retried.
    /// </summary>
    private void Style(float k)
    {
        if (styled) return;

        styled = true;

        try { int fs = Mathf.RoundToInt(14 * k); GUI.skin.button.fontSize = fs; GUI.skin.label.fontSize = fs; GUI.skin.box.fontSize = fs; }
        catch (Exception e) { Plugin.Note("style unavailable: " + e.Message); }
    }

    // Worst data scan time, reported together with the GUI cost.
    internal static void TickTime(double ms) { if (ms > tickMax) tickMax = ms; }

    /// <summary>
    /// Handles only Repaint and MouseDown, plus MouseUp when Skin.Off; Layout and other events
    /// return at once. Timing is taken for every handled event but only Repaint passes are counted.
    /// </summary>
    private void OnGUI()
    {
        var ev = Event.current.type;
        if (ev != EventType.Repaint && ev != EventType.MouseDown && !(Skin.Off && ev == EventType.MouseUp)) return;

        guiWatch.Restart();
        try { DrawGui(); }
        finally
        {
            guiWatch.Stop();
            if (ev == EventType.Repaint)
            {
                double ms = guiWatch.Elapsed.TotalMilliseconds;
                guiSum += ms; guiN++;
                if (ms > guiMax) guiMax = ms;
                if (Time.realtimeSinceStartup >= nextPerf)
                {
                    nextPerf = Time.realtimeSinceStartup + 30;
                    // The 30-second log is written only while the observer is on, but the counters
                    // are reset every period either way.
                    if (Observer.On && guiN > 0) Plugin.Note($"perf: panels {guiSum / guiN:0.00} ms avg, {guiMax:0.0} ms worst; data scans {tickMax:0.0} ms worst");
                    tickMax = guiSum = guiMax = 0; guiN = 0;
                }
            }
        }
    }

    /// <summary>
    /// Draws in layers: the replay HUD while watching, the hidden-HUD notice, the observer panels,
    /// then the F10 window or just the tip. Each layer has its own try, so one failing does not
    /// hide the others.
    /// </summary>
    private void DrawGui()
    {
        ServiceGame g = null;

        if (AutoSave.Watching)
        {
            try
            {
                g = ReplayControl.Game();
                // Scale is the screen height over 1080, never below 1: 720p gives 1, 2160p gives
                // 2.
                if (g != null && g.IsBattleRunning) Hud.Draw(g, Mathf.Max(1f, Screen.height / 1080f));
            }
            catch (Exception e) { if (e.Message != lastError) { lastError = e.Message; Plugin.Note("hud error: " + e); } }
        }

        if (NativeHud.Hiding)
        {
            try
            {
                Hud.Styles(Mathf.Max(1f, Screen.height / 1080f));

                float rk = Mathf.Max(1f, Screen.height / 1080f);
                Hud.Text(new Rect(Screen.width - 420 * rk, Screen.height - 26 * rk, 410 * rk, 22 * rk), "<color=#ffffffa0>Game HUD hidden by Dow4Observer.  F7 shows it</color>", Hud.small);
            }
            catch { }
        }

        // g is only set while watching; otherwise each panel fetches the game itself.
        if (Observer.On)
            try { var g2 = g ?? ReplayControl.Game(); float k1 = Mathf.Max(1f, Screen.height / 1080f); Observe.DrawStats(g2, k1); Observe.DrawFeed(g2, k1); }
            catch (Exception e) { if (e.Message != lastError) { lastError = e.Message; Plugin.Note("observe draw: " + e.Message); } }

        if (Observer.On)
            try { Research.Draw(g ?? ReplayControl.Game(), Mathf.Max(1f, Screen.height / 1080f)); }
            catch (Exception e) { if (e.Message != lastError) { lastError = e.Message; Plugin.Note("research draw: " + e.Message); } }

        if (Observer.On)
            try { Inspect.Draw(g ?? ReplayControl.Game(), Mathf.Max(1f, Screen.height / 1080f)); }
            catch (Exception e) { if (e.Message != lastError) { lastError = e.Message; Plugin.Note("inspect draw: " + e.Message); } }

        // With the window closed only the tip is drawn, and the method ends here.
        if (!show) { try { Hud.DrawTip(Mathf.Max(1f, Screen.height / 1080f)); } catch { } return; }

        try
        {
            float k = Mathf.Max(1f, Screen.height / 1080f);
            Style(k);

            var g1 = g ?? ReplayControl.Game();

            // During a running battle with the observer on, F10 opens ReplayControl's controls
            // instead of the replay list.
            if (g1 != null && g1.IsBattleRunning && Observer.On) ReplayControl.Draw(g1, k);
            else DrawBrowser(k);
        }
        catch (Exception e) { if (e.Message != lastError) { lastError = e.Message; Plugin.Note("gui error: " + e); } }
    }

    // The replay's stream key, or "local" when the file names none.
    private static string StreamKey(string f) { var m = Regex.Match(File.ReadAllText(f), "\"Replays\":\\s*\\{\\s*\"([^\"]+)\""); return m.Success ? m.Groups[1].Value : "local"; }

    /// <summary>
    /// Only queues the file and closes the window; Update starts the load a few frames later. The
    /// checks run in order: command service present, no battle running, and no queued load or
    /// 15-second cooldown. The first check that fails sets the status message instead.
    /// </summary>
    private void Watch(string f)
    {
        status = "loading " + Path.GetFileName(f);

        try
        {
            var g = ReplayControl.Game();

            if (Plugin.Commands == null)
                status = "game not ready (command service not found yet)";
            else if (g != null && g.IsBattleRunning)
                status = "leave the current match first, then load replays from the main menu";
            else if (pendingWatch != null || Time.realtimeSinceStartup < watchCooldown)
                status = "already loading a replay, wait";
            else
            {
                // The load itself runs a few frames later from Update, outside OnGUI.
                pendingWatch = f; watchCooldown = Time.realtimeSinceStartup + 15f; show = false;
            }
        }
        catch (Exception e) { status = "load failed: " + e.Message; Plugin.Note("load failed: " + e); }
    }
}
