/*
 * The game as the tests run it: one game folder per test process, laid out by the example host,
 * with the plugin loaded once through Plugin.Load and the stand-in game booted. Tests that use it
 * share one collection, so they run one at a time; each starts its own battle and ends it.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Example;
using Xunit;

namespace Dow4Observer.Tests;

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Harness> { }

public sealed class Harness
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "dow4observer-tests-" + Guid.NewGuid().ToString("N")[..8]);

    public Harness()
    {
        Host.Start(Folder);
        Run("wait 5");
    }

    /// <summary>Plays script lines through the example host and returns what it printed.</summary>
    public string Run(params string[] lines)
    {
        var w = new StringWriter();
        Host.Run(lines, w);
        return w.ToString();
    }

    /// <summary>
    /// The state a test may expect to find whatever ran before it: no battle or watched replay,
    /// the F10 window closed on the My replays tab.
    /// </summary>
    public void Reset()
    {
        Run("end", "wait 1");
        bool Drawn(string text) => UnityEngine.EngineLoop.LastRepaint.Any(d => d.Text.StartsWith(text));
        if (Drawn("Downloads go to your Replays folder")) Run("click \"My replays\"");
        if (Drawn("Dow4Observer 0.5.0 · replays") || Drawn("Replay controls")) Run("key F10");
    }

    /// <summary>
    /// notes.txt from the offset on, once it holds the expected text or after 5 s: notes are
    /// written in the background.
    /// </summary>
    public string Notes(string expected = "", int from = 0)
    {
        string text = "";
        for (var until = DateTime.UtcNow.AddSeconds(5); ; Thread.Sleep(50))
        {
            try { using var r = new StreamReader(new FileStream(PluginFile("notes.txt"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)); text = r.ReadToEnd(); }
            catch (IOException) { }
            text = text.Length > from ? text[from..] : "";
            if (text.Contains(expected) || DateTime.UtcNow > until) return text;
        }
    }

    /// <summary>Clicks Watch on the first row of the F10 list, opening the list first if it is not shown.</summary>
    public void ClickWatch()
    {
        bool Listed() => UnityEngine.EngineLoop.LastRepaint.Any(d => d.Kind == "button" && d.Text == "Watch");
        if (!Listed()) Run("key F10");
        if (!Listed()) Run("key F10");
        var b = UnityEngine.EngineLoop.LastRepaint.First(d => d.Kind == "button" && d.Text == "Watch").Rect;
        Run($"click {b.x + 5} {b.y + 5}");
    }

    public string PluginFile(string name) => Path.Combine(Host.PluginDir, name);
    public string ReplayDir => Plugin.ReplayDir;
}

/// <summary>The example run in a new process and folder: the game from its start-up.</summary>
public sealed class Fresh
{
    public readonly string Folder, Output, ReplayDir;

    /// <summary>Makes the folder, asks for the script (which may put files there first) and plays it.</summary>
    public Fresh(Func<Fresh, IEnumerable<string>> script)
    {
        Folder = Path.Combine(Path.GetTempPath(), "dow4observer-fresh-" + Guid.NewGuid().ToString("N")[..8]);
        ReplayDir = Path.Combine(Folder, "home", "Documents", "DawnOfWar4", "Replays");
        Directory.CreateDirectory(ReplayDir);
        File.WriteAllLines(Path.Combine(Folder, "script.txt"), script(this));
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), Folder, Path.Combine(Folder, "script.txt") }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        Output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000) && p.ExitCode == 0, Output + err.Result);
        Assert.Contains("replays in " + ReplayDir, Output);
    }

    /// <summary>The output from the echo of the script line starting with one text to the next starting with another (or the end).</summary>
    public string Between(string from, string to = null)
    {
        int a = Output.IndexOf("\n> " + from, StringComparison.Ordinal), b = a < 0 || to == null ? Output.Length : Output.IndexOf("\n> " + to, a + 1, StringComparison.Ordinal);
        Assert.True(a >= 0 && b > a, from + " .. " + to);
        return Output[a..b];
    }

    /// <summary>The example battle with another seed and extra timeline events, written into the folder.</summary>
    public string Battle(string name, long seed, params string[] events)
    {
        var b = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "battles", "ancient_ruins.json")));
        b["seed"] = seed;
        foreach (var e in events) b["events"].AsArray().Add(JsonNode.Parse(e));
        var path = Path.Combine(Folder, name);
        File.WriteAllText(path, b.ToJsonString());
        return path;
    }

    public string[] Replays() => Directory.GetFiles(ReplayDir).Select(Path.GetFileName).OrderBy(f => f).ToArray();

    /// <summary>
    /// Jobs 3, 5 and 17 in one run: no battle until 31 s, then the example battle (plus an aircraft
    /// and an ability destroyed) played to its end, then Save match in the F10 list.
    /// </summary>
    public static readonly Lazy<Fresh> Match = new(() => new Fresh(f => new[] {
        "wait 31", "battle " + f.Battle("kills.json", 48151623,
            """{ "t": 1700, "do": "spawn", "e": [ { "id": 80, "type": "Aircraft", "ident": "unit_ork_dakkajet", "slot": 1, "x": -40, "y": 0, "hp": 300 }, { "id": 85, "type": "Ability", "ident": "abi_spm_orbital_strike", "slot": 2, "x": -60, "y": 10 } ] }""",
            """{ "t": 1800, "do": "destroy", "id": 80, "by": 71, "weapon": "wpn_spm_lascannon" }""",
            """{ "t": 1900, "do": "destroy", "id": 85 }"""),
        "wait 18", "wait 92", "wait 50",
        "key F10", "sleep 1", "wait 1", "click \"Save match\"", "sleep 1.5", "wait 1.5", "screen" }));
}
