/*
 * Save match (job 5): the F10 list's button saves <date-time>_manual.replay and the list shows it;
 * without the command service (as before the game has registered its debug commands) the save is
 * skipped with a note.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Dow4Observer.Tests;

public class SaveMatchTests
{
    [Fact]
    public void SaveMatchWritesAManualReplayThatTheListShows()
    {
        var f = Fresh.Match.Value;
        var manual = Assert.Single(f.Replays(), n => n.EndsWith("_manual.replay"));
        Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_manual\.replay$", manual);
        Assert.Contains("saved replay -> " + Path.Combine(f.ReplayDir, manual) + " exists=True", f.Output);
        // Both files of the match (the autosaved one and the manual one, saved after its end).
        var screen = f.Between("screen");
        Assert.Contains("2 replays in Documents/DawnOfWar4/Replays", screen);
        Assert.Equal(2, Regex.Matches(screen, @"\] Ancient Ruins\n.*\] Gorbag <color=#ffffff90>Orks</color>  vs  Cato <color=#ffffff90>Marines</color>\n.*\] 2:30\n").Count);
    }
}

[Collection("game")]
public class SaveMatchRefusalTests
{
    readonly Harness h;
    public SaveMatchRefusalTests(Harness h) => this.h = h;

    /// <summary>As before the game has registered its debug commands (or if it never does).</summary>
    [Fact]
    public void SaveMatchWithoutTheCommandServiceIsSkipped()
    {
        h.Reset();
        var before = Directory.GetFiles(h.ReplayDir, "*_manual.replay");
        var service = Plugin.Commands;
        Plugin.Commands = null;
        try { h.Run("key F10", "click \"Save match\"", "key F10"); }
        finally { Plugin.Commands = service; }
        Assert.Equal(before, Directory.GetFiles(h.ReplayDir, "*_manual.replay"));
        Assert.Contains("save skipped, command service not ready", h.Notes("save skipped, command service not ready"));
    }
}
