/*
 * Tracks, per player slot, which research each player has finished and which is running in the
 * watched battle, and draws it as one column per player. Draw calls Poll, which limits Read to
 * once a second. Read fills the shared done and busy maps, and Draw then lays them out, so nothing
 * is read while the panel is off. A new battle view pointer clears both maps and marks the next
 * read as a baseline, so only research finished after that read raises Completed. Name turns
 * research ids into display names and caches every answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KingArt.Application;
using KingArt.BattleLib;
using KingArt.BattleLib.Actors;
using UnityEngine;

namespace Dow4Observer;

internal static class Research
{
    internal static bool Enabled = true;
    internal static int Page;                // newest-first page being shown
    private const int MaxRows = 8;           // researched items per page

    /// <summary>
    /// Tick is the battle tick of the read that first saw the item researched, so it can trail the
    /// real finish by up to one polling interval.
    /// </summary>
    private sealed class Row { public string Id, Name; public int Tick; }
    /// <summary>
    /// Entries are only added, never removed, until a new battle clears the map.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<string, Row>> done = new();   // slot -> id -> researched
    /// <summary>
    /// Rebuilt on every read; a slot with nothing running has no entry at all.
    /// </summary>
    private static readonly Dictionary<int, List<Busy>> busy = new();                // slot -> in progress now
    private sealed class Busy { public string Id, Name; public float Progress; }
    /// <summary>
    /// Native pointer of the last battle view read; -1 means none yet.
    /// </summary>
    private static long battle = -1;
    private static float nextRead;
    /// <summary>
    /// Counts exceptions from Read; only the first five are logged, and the count is never reset.
    /// </summary>
    private static int errors;

    internal static IEnumerable<(string Id, string Name, float Progress)> InProgress(int slot)
    {
        // An unknown slot yields an empty sequence rather than null.
        if (!busy.TryGetValue(slot, out var list)) return Enumerable.Empty<(string, string, float)>();
        return list.Select(b => (b.Id, b.Name, b.Progress));
    }

    internal static void Poll(ServiceGame g)
    {
        // Once a second the tree of the watched battle is read, the first reading of a
        // battle is a baseline and is not reported as news.
        if (Time.realtimeSinceStartup < nextRead) return;
        nextRead = Time.realtimeSinceStartup + 1f;
        try { Read(g); }
        catch (Exception ex) { if (errors++ < 5) Plugin.Note("research: " + ex); }
    }

    internal static string Name(string id)
    {
        // The table is loaded once, on first use. The dictionary exists before the file is read,
        // so a missing or broken file is not retried, and the dictionary then only caches
        // fallbacks.
        if (names == null)
        {
            names = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var l in System.IO.File.ReadAllLines(System.IO.Path.Combine(Plugin.Dir, "research_names.tsv")))
                {
                    var p = l.Split('\t');
                    // Only lines with exactly one tab count; a later duplicate id overwrites an
                    // earlier one, and lookups ignore case.
                    if (p.Length == 2) names[p[0]] = p[1];
                }
            }
            catch (Exception ex) { Plugin.Note("research names not loaded: " + ex.Message); }
        }
        if (string.IsNullOrEmpty(id)) return "?";
        if (names.TryGetValue(id, out var n)) return n;
        // With no exact hit, the first entry whose key is a prefix of the id, or has the id as a
        // prefix, wins, in the dictionary's enumeration order.
        var near = names.FirstOrDefault(kv => id.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase)
            || kv.Key.StartsWith(id, StringComparison.OrdinalIgnoreCase));
        // When nothing matches, FirstOrDefault gives a default pair whose Value is null.
        if (near.Value != null) { names[id] = near.Value; return near.Value; }
        // Last resort, show the id itself made readable.
        n = string.Join(" ", id.Split('_').Skip(2)
            .Where(w => w.Length > 0).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
        // Example: an id a_b_plasma_gun drops its first two parts and becomes "Plasma Gun"; an id
        // with two or fewer parts becomes an empty name. Every result is cached, so each id is
        // only resolved once.
        names[id] = n;
        return n;
    }
    private static Dictionary<string, string> names;

    private static bool baseline;

    private static void Read(ServiceGame g)
    {
        var view = g.BattleView;
        long p = view.Pointer.ToInt64();
        // A different battle view object means a new battle. All rows are dropped and the next
        // full read becomes a baseline, so research already done when watching starts is listed
        // without raising Completed.
        if (p != battle)
        {
            battle = p; done.Clear(); busy.Clear(); baseline = true;
        }
        var sys = view.ResearchSystemActor;
        // Until the system actor exists nothing is read, and baseline stays set.
        if (sys == null) return;
        int tick = view.CurrentTick;
        var open = new Dictionary<int, List<Busy>>();
        var ids = new List<int>();
        // Keys are gathered first, so the loop below walks a fixed list of entity ids.
        foreach (var kv in sys._entityIdToResearchOptionsActorId) ids.Add(kv.Key);
        foreach (var eid in ids)
        {
            KingArt.BattleLib.Public.Actors.EntityResearchOptionsActor opts = default;
            if (!sys.TryGetResearchOptionsActor(eid, ref opts) || opts == null) continue;
            int slot = (int)opts._battleSlotId;
            // Slots of zero or below are skipped and get no column data.
            if (slot <= 0) continue;
            if (!done.TryGetValue(slot, out var mine))
                done[slot] = mine = new Dictionary<string, Row>();
            var list = opts.ResearchOptions;
            if (list != null)
            {
                foreach (var o in list)
                {
                    if (o == null || !o.IsResearched) continue;
                    var id = o.Identifier;
                    // An id already recorded keeps its first tick, so each item is reported once
                    // per battle.
                    if (string.IsNullOrEmpty(id) || mine.ContainsKey(id)) continue;
                    mine[id] = new Row { Id = id, Name = Name(id), Tick = tick };
                    // Listener exceptions are swallowed, so one failing handler does not stop the
                    // read.
                    if (!baseline) { try { Completed?.Invoke(slot, mine[id].Name); } catch { } }
                }
            }
            KingArt.BattleLib.Actors.EntityResearchProgressActor prog = default;
            if (sys.TryGetResearchProgressActor(eid, ref prog) && prog != null && prog.ResearchProgressActors != null)
            {
                foreach (var ra in prog.ResearchProgressActors)
                {
                    if (ra == null || string.IsNullOrEmpty(ra.ResearchIdentifier)) continue;
                    // Research the slot has already finished is not also shown as running.
                    if (mine.ContainsKey(ra.ResearchIdentifier)) continue;
                    if (!open.TryGetValue(slot, out var l)) open[slot] = l = new List<Busy>();
                    float f = 0f;
                    // If the progress getter throws, the item is still listed at 0%.
                    try { f = ra.GetProgressNormalized(); } catch { }
                    l.Add(new Busy { Id = ra.ResearchIdentifier, Name = Name(ra.ResearchIdentifier), Progress = f });
                }
            }
        }
        // busy is replaced as a whole, so a slot whose research ended drops out of it.
        busy.Clear();
        foreach (var kv in open) busy[kv.Key] = kv.Value;
        baseline = false;
    }

    /// <summary>
    /// Raised with the slot and display name of each item found researched after the baseline read.
    /// </summary>
    internal static Action<int, string> Completed;

    internal static void Draw(ServiceGame g, float k)
    {
        if (!Enabled || g == null || !g.IsBattleRunning || g.BattleView == null || !g.BattleView.SystemActorsReady) return;
        // Reading is driven by drawing, so research is only tracked while the panel is enabled and
        // a battle runs.
        Poll(g);
        var ops = ReplayControl.Players(g);
        if (ops.Count == 0) return;
        Hud.Styles(k);
        float colW = 220f * k, row = 26f * k, pad = 14f * k, head = 40f * k, ic = 22f * k;

        // The tallest column sets the height: researched rows, capped at one page, plus running
        // rows, with at least one row for the placeholder. Example: 11 done and 2 running give 8 +
        // 2 = 10 rows.
        int rows = 1;
        foreach (var op in ops)
        {
            int s = (int)op.AssignedSlot.Id;
            int n = (done.TryGetValue(s, out var m) ? Math.Min(m.Count, MaxRows) : 0)
                + (busy.TryGetValue(s, out var b) ? b.Count : 0);
            if (n > rows) rows = n;
        }
        // Pages follow the player with the most research: 11 items give (11 + 7) / 8 = 2 pages,
        // and a player with fewer items may show an empty page.
        int total = ops.Max(op => done.TryGetValue((int)op.AssignedSlot.Id, out var m) ? m.Count : 0);
        int pages = Math.Max(1, (total + MaxRows - 1) / MaxRows);
        // The page is clamped, since a new battle or fewer items can leave it past the end.
        if (Page >= pages) Page = pages - 1;
        if (Page < 0) Page = 0;
        bool paged = pages > 1;
        if (paged) rows++;           // a row of its own for the paging
        float w = colW * ops.Count + pad * (ops.Count + 1);
        // Height is the title band, the player header at 1.3 rows, the tallest column and bottom
        // padding.
        float h = head + row * 1.3f + row * rows + pad;
        float x = 24f * k, y = 120f * k;
        // The mouse wheel over the window turns pages, clamped to the valid range.
        Page = Mathf.Clamp(Page + Hud.Wheel(new Rect(x, y, w, h)), 0, pages - 1);
        // When Window returns false, no columns are drawn.
        if (!Hud.Window(new Rect(x, y, w, h), "Research    F5 hide", k, null, null)) return;
        for (int i = 0; i < ops.Count; i++)
        {
            var op = ops[i];
            int s = (int)op.AssignedSlot.Id;
            float cx = x + pad + i * (colW + pad), cy = y + head;
            string header = string.IsNullOrEmpty(op.PlayerName) ? "Player " + op.Id : op.PlayerName;
            // Each researched item wears its in-game icon in front of the name.
            void Line(string id, string text, float? prog, Color tint)
            {
                // The tooltip uses the resolved name and a description, or an empty one when none
                // is known.
                Hud.Tip(new Rect(cx, cy, colW, row), Name(id), Names.Desc(id) ?? "");
                var tex = Skin.Icon(id);
                var place = new Rect(cx, cy + (row - ic) / 2f, ic, ic);
                // Without an icon, a faint small square sits in the icon's centre, so names stay
                // aligned.
                if (tex != null) Skin.Pic(place, tex, tint);
                else Hud.Fill(new Rect(place.x + ic * .35f, place.y + ic * .35f, ic * .3f, ic * .3f), new Color(1, 1, 1, .3f));
                float tx = cx + ic + 8f * k;
                if (prog.HasValue)
                {
                    // A running item gets a bar along the bottom of its row, with its text lifted
                    // by 3 units to make room.
                    Hud.Bar(new Rect(tx, cy + row - 7f * k, colW - (tx - cx), 6f * k), prog.Value, Hud.Gold, k);
                    Hud.Text(new Rect(tx, cy - 3f * k, colW - (tx - cx), row), text, Hud.small);
                }
                else Hud.Text(new Rect(tx, cy, colW - (tx - cx), row), text, Hud.small);
                // Advances the column cursor captured from the enclosing loop, so lines stack
                // downwards.
                cy += row;
            }
            // The faction wears its emblem in front of its name.
            var emblem = Skin.Icon(Skin.Symbol(op.AssignedSlot.Faction));
            float hx = cx;
            if (emblem != null) { Skin.Pic(new Rect(cx, cy, row, row), emblem); hx += row + 6f * k; }
            // Abs and modulo keep the palette index in range for any team id.
            var team = Hud.Team[Mathf.Abs((int)op.AssignedSlot.TeamId) % Hud.Team.Length];
            // The player name is tinted with the team colour blended 45% towards white.
            Hud.Text(new Rect(hx, cy, colW - (hx - cx), row),
                $"<color=#{Hex(Color.Lerp(team, Color.white, .45f))}>{header}</color>", Hud.label);
            Hud.Fill(new Rect(cx, cy + row + 2f * k, colW, 1f), new Color(1, 1, 1, .12f));
            cy += row * 1.3f;
            // Running research is listed above the finished page, with its percentage rounded to a
            // whole number.
            if (busy.TryGetValue(s, out var bl))
                foreach (var b in bl)
                    Line(b.Id, $"<color=#f0c860>{b.Name}</color>  <color=#ffffff80>{b.Progress * 100f:0}%</color>",
                        b.Progress, Color.white);
            if (!done.TryGetValue(s, out var d) || d.Count == 0)
            {
                // The placeholder shows only when nothing is running either.
                if (bl == null) Hud.Text(new Rect(cx, cy, colW, row), "<color=#ffffff70>nothing researched yet</color>", Hud.small);
            }
            else
            {
                // Newest first, then the current page's slice of at most MaxRows items.
                foreach (var r in d.Values.OrderByDescending(r => r.Tick).ToList().Skip(Page * MaxRows).Take(MaxRows))
                {
                    // The tick is divided by 16 and shown as minutes and seconds: tick 1600 gives
                    // t = 100, shown as 1:40.
                    int t = r.Tick / 16;
                    Line(r.Id, $"<color=#ffffff70>{t / 60}:{t % 60:00}</color>  {r.Name}", null, Color.white);
                }
            }
        }
        if (paged)
        {
            float py = y + h - pad - row;
            float bw = 90f * k;
            // The buttons only move the page within the valid range.
            if (Hud.Button(new Rect(x + pad, py, bw, row - 2f * k), "Newer", k) && Page > 0) Page--;
            if (Hud.Button(new Rect(x + w - pad - bw, py, bw, row - 2f * k), "Older", k) && Page < pages - 1) Page++;
            // Example: page index 1 with 11 items shows "researched 9-11 of 11".
            int from = Page * MaxRows + 1, to = Math.Min(total, (Page + 1) * MaxRows);
            Hud.Text(new Rect(x + pad + bw, py, w - pad * 2 - bw * 2, row),
                $"<color=#ffffff90>researched {from}-{to} of {total}</color>", Hud.small, TextAnchor.MiddleCenter);
        }
    }

    /// <summary>
    /// Writes each clamped channel as two hex digits, truncating: (1, 0.5, 0) gives ff7f00. Alpha
    /// is left out.
    /// </summary>
    private static string Hex(Color c) => $"{(int)(Mathf.Clamp01(c.r) * 255):x2}"
        + $"{(int)(Mathf.Clamp01(c.g) * 255):x2}{(int)(Mathf.Clamp01(c.b) * 255):x2}";
}
