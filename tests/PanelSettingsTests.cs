using Xunit;

namespace Dow4Observer.Tests;

/// <summary>Panel settings: the panel keys and window folds saved to panels.txt and restored at start.</summary>
[Collection("game")]
public class PanelSettingsTests
{
    readonly Harness h;
    public PanelSettingsTests(Harness h) => this.h = h;

    const string Title = "Dow4Observer 0.5.0 · replays";

    [Fact]
    public void KeysAndTitleFoldsAreSavedAndRestoredAtTheNextStart()
    {
        string Saved() { h.Run("wait 1.1"); return File.ReadAllText(h.PluginFile("panels.txt")); }
        bool[] Flags() => new[] { Hud.Visible, Observe.FeedOn, Observe.StatsOn, Research.Enabled, Inspect.Enabled, NativeHud.Hide };
        h.Reset();
        var before = Flags();
        var keys = new[] { "key F9", "key F3", "key F4", "key F5", "key F6", "key F7" };
        h.Run(keys);
        Assert.Equal(before.Select(b => !b), Flags());
        Assert.Contains($"bar={!before[0]}\nfeed={!before[1]}\nstats={!before[2]}\nresearch={!before[3]}\ninspect={!before[4]}\nhidehud={!before[5]}\n", Saved());
        h.Run(keys);
        Assert.Equal(before, Flags());

        h.Run("key F10");
        var folded = h.Run("click \"Dow4Observer 0.5.0\"", "screen");
        Assert.Contains(Title + "    [+] click to open", folded);
        Assert.DoesNotContain("My replays", folded);
        Assert.Contains(Title, Saved());
        Assert.Contains("[+] click to open", h.Run("key F10", "key F10", "screen"));
        Assert.Contains("My replays", h.Run("click \"Dow4Observer 0.5.0\"", "screen"));
        h.Run("key F10");
        Assert.DoesNotContain(Title, Saved());

        var restored = NextStart.Output.Split('\n').Single(l => l.Contains("panels restored:"));
        Assert.Contains("feed=False", restored);
        Assert.Contains("folded=" + Title, restored);
        Assert.Contains(Title + "    [+] click to open", NextStart.Screens[2]);
    }

    [Fact]
    public void SettingsLoadSkipsMalformedLines()
    {
        var file = h.PluginFile("panels.txt");
        var kept = File.Exists(file) ? File.ReadAllText(file) : null;
        bool feed = Observe.FeedOn, research = Research.Enabled, inspect = Inspect.Enabled;
        Observe.StatsOn = Research.Enabled = Inspect.Enabled = true;
        try
        {
            File.WriteAllText(file, $"feed\n=false\nstats=maybe\n research = FALSE \nINSPECT=false\nfolded=h4a||h4b\n");
            Settings.Load();
            Assert.Equal((feed, true, false, false), (Observe.FeedOn, Observe.StatsOn, Research.Enabled, Inspect.Enabled));
            Assert.Contains("h4a", Hud.collapsed);
            Assert.Contains("h4b", Hud.collapsed);
        }
        finally
        {
            Research.Enabled = research; Inspect.Enabled = inspect;
            Hud.collapsed.Remove("h4a"); Hud.collapsed.Remove("h4b");
            if (kept == null) File.Delete(file); else File.WriteAllText(file, kept);
            Settings.Load();
        }
    }
}
