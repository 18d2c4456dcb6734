/*
 * Autosave (job 3): the first attempt 30 s after start-up, nothing saved without a battle, a new
 * dated file that later saves of the same match grow, the save of the whole match when the battle
 * ends; the choice between growing a file, keeping a larger one and starting a new file; the head
 * field read on a truncated file. Start-up timing and a replay folder of its own need a fresh game,
 * so these run the example in a new process (Fresh), from Plugin.Load, with a script.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Dow4Observer.Tests;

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
