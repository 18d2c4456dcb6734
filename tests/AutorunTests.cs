using System.Text.RegularExpressions;
using Xunit;

namespace Dow4Observer.Tests;

/// <summary>Autorun: autorun.txt run once at start through the command service, then deleted.</summary>
public class AutorunTests
{
    [Fact]
    public void AutorunRunsItsCommandsOnceAndIsDeleted()
    {
        var o = NextStart.Output;
        Assert.Contains("autorun: solo | SaveLocalServerReplay home/Documents/DawnOfWar4/Replays/autorun.replay | SetTimeScale 2", o);
        Assert.Matches(new Regex(@"maps_solo|\(solo test\)"), o);
        Assert.Contains("\"Scenario\":\"mp_AncientRuins_2p_01\"", File.ReadAllText(NextStart.File("home/Documents/DawnOfWar4/Replays/autorun.replay")));
        Assert.Contains("(no BepInEx/observer/autorun.txt)", o);
        Assert.Contains("game   speed x2", NextStart.Screens[1]);
        // Written again later in the session, it is not run.
        Assert.Equal("SetTimeScale 3", File.ReadAllText(NextStart.File("BepInEx/observer/autorun.txt")));
    }
}
