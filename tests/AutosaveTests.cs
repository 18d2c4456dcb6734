/*
 * Autosave (job 3): the first attempt 30 s after start-up, nothing saved without a battle, a new
 * dated file that later saves of the same match grow, the save of the whole match when the battle
 * ends; the choice between growing a file, keeping a larger one and starting a new file; the head
 * field read on a truncated file. Start-up timing and a replay folder of its own need a fresh game,
 * so these run the example in a new process (Fresh), from Plugin.Load, with a script.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Dow4Observer.Tests;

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

public class AutosaveTests
{
    static readonly Regex Dated = new(@"^\d{4}-\d\d-\d\d_\d\d-\d\d_AncientRuins\.replay$");

    [Fact]
    public void FirstSaveComesAfterStartupAndOneFileGrowsToTheWholeMatch()
    {
        var f = Fresh.Match.Value;
        // Attempts at 30 s (no battle: nothing), then 20 to 90 s apart; the battle starts at 31 s.
        // The first save notes its time at once ("new max"), the file name from its worker.
        Assert.DoesNotContain("autosave", f.Between("wait 31", "wait 92"));
        Assert.Contains("autosave took", f.Between("wait 92", "wait 50"));
        var started = Regex.Match(f.Output, @"autosave started (\S+)");
        Assert.Matches(Dated, started.Groups[1].Value);
        Assert.Contains("battle over, saving the replay now", f.Between("wait 50", "key F10"));
        // One dated file for the match, grown from its first save (at most 110 s in) to its end.
        Assert.Equal(new[] { started.Groups[1].Value }, f.Replays().Where(n => !n.EndsWith("_manual.replay")));
        var root = JsonDocument.Parse(File.ReadAllText(Path.Combine(f.ReplayDir, started.Groups[1].Value))).RootElement;
        Assert.Equal(48151623, root.GetProperty("Seed").GetInt64());
        Assert.True(root.GetProperty("Battle").GetProperty("savedAt").GetInt32() >= 2400);
        Assert.Equal("end", root.GetProperty("Battle").GetProperty("events").EnumerateArray().Last().GetProperty("do").GetString());
    }

    [Fact]
    public void GrowsASmallerFileKeepsALargerOneAndStartsANewFileForANewMatch()
    {
        const string head = "{\"Version\":\"1.2.0.48813+standin\",\"Scenario\":\"mp_AncientRuins_2p_01\",\"Seed\":";
        string big = head + "1001,\"Pad\":\"" + new string('x', 200_000) + "\"}", small = head + "1002,\"BattleSetup\":\"\"}";
        var f = new Fresh(f =>
        {
            File.WriteAllText(Path.Combine(f.ReplayDir, "big.replay"), big);
            File.WriteAllText(Path.Combine(f.ReplayDir, "small.replay"), small);
            // At least one save of each battle (the first at 30 s, then 20 to 90 s apart); each
            // worker finishes in real time while the frames wait.
            return new[] { "battle " + f.Battle("b1.json", 1001), "wait 91", "sleep 1", "battle " + f.Battle("b2.json", 1002), "wait 91", "sleep 1",
                "battle " + f.Battle("b3.json", 1003), "wait 91", "sleep 1" };
        });
        Assert.Equal(big, File.ReadAllText(Path.Combine(f.ReplayDir, "big.replay")));
        var grown = File.ReadAllText(Path.Combine(f.ReplayDir, "small.replay"));
        Assert.StartsWith(head + "1002,", grown);
        Assert.Contains("\"Battle\":", grown);
        Assert.Contains("autosave continuing small.replay", f.Output);
        var added = f.Replays().Except(new[] { "big.replay", "small.replay" }).ToArray();
        Assert.Matches(Dated, Assert.Single(added));
        Assert.StartsWith(head + "1003,", File.ReadAllText(Path.Combine(f.ReplayDir, added[0])));
        Directory.Delete(f.Folder, true);
    }

    [Fact]
    public void ScenarioIsReadFromTheHeadOfATruncatedFile()
    {
        var dir = Directory.CreateTempSubdirectory("dow4observer-head").FullName;
        string Read(string text) { var p = Path.Combine(dir, Guid.NewGuid() + ".replay"); File.WriteAllText(p, text); return AutoSave.ScenarioOf(p); }
        Assert.Equal("mp_X_2p_01", Read("{\"Version\":\"1\",\"Scenario\":\"mp_X_2p_01\",\"Seed\":7,\"Replays\":\"" + new string('A', 5000)));
        Assert.Equal("mp_Y", Read("{\"Scenario\":  \"mp_Y\"\n,\"Seed\":1}"));
        Assert.Equal("", Read("{\"Pad\":\"" + new string('A', 600) + "\",\"Scenario\":\"mp_X_2p_01\"}"));
        Assert.Equal("", AutoSave.ScenarioOf(Path.Combine(dir, "missing.replay")));
        Directory.Delete(dir, true);
    }
}
