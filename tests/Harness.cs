/*
 * The game as the tests run it: one game folder per test process, laid out by the example host,
 * with the plugin loaded once through Plugin.Load and the stand-in game booted. Tests that use it
 * share one collection, so they run one at a time; each starts its own battle and ends it.
 */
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

    public string PluginFile(string name) => Path.Combine(Host.PluginDir, name);
    public string ReplayDir => Plugin.ReplayDir;
}
