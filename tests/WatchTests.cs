/*
 * Tests watching a replay from the F10 list and what the plugin does while it plays: the delayed
 * load, the refusals, ending the watch, the kill log, fog and camera, the replay controls and
 * hiding the game HUD. Replay records one real replay per process from a live battle and copies it
 * for each test, while Write makes short header-only files whose Scenario decides whether a later
 * battle matches. ClickWatch and Done wrap every test: the first gets past the cooldown and makes
 * the file the newest, the second ends the battle, waits out any pending watch and deletes the
 * files.
 */
using KingArt.Application;
using UnityEngine;
using Xunit;

namespace Dow4Observer.Tests;

/// <summary>Watching a replay (job 6), the observer's fog and camera (8), the replay controls (9), hiding the game HUD (15).</summary>
[Collection("game")]
public class WatchTests
{
    readonly Harness h;
    /// <summary>
    /// The note count at construction; Noted only searches notes written after it, so earlier
    /// tests' notes cannot satisfy a check.
    /// </summary>
    readonly int mark;
    /// <summary>
    /// Static, so the 36-second battle is recorded only once for all the tests in this class.
    /// </summary>
    static string fixture;
    public WatchTests(Harness h) { this.h = h; mark = h.Notes().Length; }

    /// <summary>
    /// A replay header with no battle in it; callers replace "SC" with the scenario they need.
    /// </summary>
    const string Head = "{\"Version\":\"1.2.0.48813+standin\",\"Scenario\":\"SC\",\"Seed\":7}";
    string Screen => Example.Host.Screen();

    /// <summary>Whether the plugin noted the line since the test began.</summary>
    bool Noted(string text) => h.Notes(text, mark).Contains(text);

    /// <summary>A copy of a replay the game wrote of a live battle 36 s in (past its first kills, no kill log in it).</summary>
    string Replay(string name)
    {
        if (fixture == null)
        {
            h.Run("battle battles/ancient_ruins.json", "wait 36");
            var f = Path.Combine(h.Folder, "watch-fixture.replay");
            // Saves the running battle 36 s in, after its first kills but before any kill log was
            // written into it.
            Plugin.Run("SaveLocalServerReplay", f);
            h.Run("end", "wait 1");
            // Waits up to 5 s (100 × 50 ms) for the autosave after the battle ends, so it does not
            // run while the fixture is copied.
            for (int i = 0; i < 100 && AutoSave.Busy; i++) Thread.Sleep(50);
            fixture = f;
        }
        var to = Path.Combine(h.ReplayDir, name + ".replay");
        // Copies with overwrite, so tests that append a kill log change only their own copy, never
        // the fixture.
        File.Copy(fixture, to, true);
        return to;
    }

    string Write(string name, string text) { var f = Path.Combine(h.ReplayDir, name + ".replay"); File.WriteAllText(f, text); return f; }

    /// <summary>Past any earlier watch's 15 s cooldown, clicks Watch on the file, made the newest.</summary>
    void ClickWatch(string file)
    {
        // A write time five minutes ahead makes this file the newest in the list, so it is the one
        // the harness's click picks.
        File.SetLastWriteTime(file, DateTime.Now.AddMinutes(5));
        h.Run("wait 15.1");
        h.ClickWatch();
    }

    /// <summary>Ends what runs, and a watch left waiting, and closes the F10 window; the files go.</summary>
    void Done(params string[] files)
    {
        h.Run("end", "wait 0.6");
        // Waiting 151 s gets past the 150-second limit after which a watch whose replay never
        // started is dropped.
        if (AutoSave.Watching) h.Run("wait 151");    // a watch whose replay never started times out
        // The window is open if the last repaint drew its "F10 close" text; only then is F10
        // pressed, since F10 toggles.
        if (EngineLoop.LastRepaint.Any(d => d.Text.Contains("F10 close"))) h.Run("key F10");
        for (int i = 0; i < 100 && AutoSave.Busy; i++) Thread.Sleep(50);
        Thread.Sleep(100);
        foreach (var f in files) File.Delete(f);
    }

    [Fact]
    public void WatchLoadsTheFileAFewFramesLaterWithItsStreamKeyAndAdoptsTheBattle()
    {
        var f = Replay("watch-load");
        try
        {
            ClickWatch(f);
            // The Watch button is gone as soon as it is clicked.
            Assert.DoesNotContain(EngineLoop.LastRepaint, d => d.Text == "Watch");
            // The load waits a few frames: after three frames there is still no battle, and the
            // fourth starts it.
            for (int i = 0; i < 3; i++) EngineLoop.Frame();
            Assert.Contains("no battle running", Screen);
            EngineLoop.Frame();
            Assert.True(StandInGame.Service.IsBattleRunning);
            // The load command carries the file path and the stream key written as 8 hex digits.
            Assert.True(Noted($"run LoadServerReplay {f} {48151623:x8}"));
            h.Run("wait 0.3");
            Assert.True(AutoSave.Watching && AutoSave.WatchSeen);
            // The watch takes over the battle that started, recorded by its view pointer.
            Assert.Equal(StandInGame.Service.BattleView.Pointer.ToInt64(), AutoSave.WatchBattle);
        }
        finally { Done(f); }
    }

    [Fact]
    public void WatchRefusesWithoutCommandServiceDuringABattleAndWithinTheCooldown()
    {
        // The scenario names another map, so any battle that starts later cannot match this file.
        var f = Write("watch-checks", Head.Replace("SC", "mp_OtherMap_2p_01"));
        var service = Plugin.Commands;
        try
        {
            Plugin.Commands = null;
            ClickWatch(f);
            Assert.Contains("game not ready (command service not found yet)", Screen);
            Plugin.Commands = service;
            h.Run("key F10", "battle battles/ancient_ruins.json");
            // A running live battle refuses the watch even with the service back.
            ClickWatch(f);
            Assert.Contains("leave the current match first, then load replays from the main menu", Screen);
            h.Run("key F10", "end");
            ClickWatch(f);
            h.Run("wait 0.5");
            // A file that names no stream is loaded with the key "local"; the stand-in finds no battle in it.
            Assert.True(Noted($"run LoadServerReplay {f} local"));
            Assert.False(StandInGame.Service.IsBattleRunning);
            // A second click while the first load is pending is refused.
            h.ClickWatch();
            Assert.Contains("already loading a replay, wait", Screen);
            // After 151 s the pending watch times out and replay mode turns off.
            h.Run("key F10", "wait 151");
            Assert.False(AutoSave.Watching);
            Assert.True(Noted("replay never started, replay mode off"));
        }
        finally { Plugin.Commands = service; Done(f); }
    }

    [Theory]
    [InlineData("mismatch")]
    [InlineData("late")]
    [InlineData("different")]
    public void WatchEndsOnAnotherScenarioALateBattleOrADifferentBattle(string how)
    {
        // "mismatch" and "late" use header-only files, on another map and on the battle's own map.
        // "different" uses the real replay, so only a new battle starting ends the watch.
        var f = how == "different" ? Replay("watch-end") : Write("watch-end", Head.Replace("SC", how == "late" ? "mp_AncientRuins_2p_01" : "mp_OtherMap_2p_01"));
        try
        {
            ClickWatch(f);
            h.Run("wait 0.5");
            Assert.True(AutoSave.Watching);
            // A load that held the frames for over 150 s.
            if (how == "late") AutoSave.WatchSince -= 151;
            h.Run("battle battles/ancient_ruins.json", "wait 0.5");
            Assert.False(AutoSave.Watching);
            Assert.True(Noted(how switch
            {
                "mismatch" => "battle on mp_AncientRuins_2p_01 is not the replay (mp_OtherMap_2p_01), replay mode off",
                "late" => "a battle started long after the replay was picked, so it is not treated as the replay",
                _ => "a different battle started, replay mode off",
            }));
            h.Run("wait 1");
            // A watch ended this way appends no kill log to the file.
            Assert.DoesNotContain("Dow4Kills", File.ReadAllText(f));
        }
        finally { Done(f); }
    }

    [Fact]
    public void KillLogIsAppendedToTheWatchedFileOnce()
    {
        var f = Replay("watch-kills");
        try
        {
            ClickWatch(f);
            // Forty seconds plays the 36-second replay to its end, and the kill log is then
            // appended once.
            h.Run("wait 40");
            Assert.False(AutoSave.Watching);
            Assert.True(Noted("kill log added to watch-kills.replay: 6 kills up to tick 560"));
            var once = File.ReadAllText(f);
            // The file holds exactly one kill log key after the first full watch.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(once, "\"Dow4Kills\":"));
            int seen = h.Notes().Length;
            ClickWatch(f);
            // The second watch is sped up twice and runs out. It must not append again, so the
            // file stays byte for byte the same.
            h.Run("wait 0.3", "key F10", "click \"Faster\"", "click \"Faster\"", "wait 15");
            Assert.False(AutoSave.Watching);
            Thread.Sleep(300);
            Assert.DoesNotContain("kill log added", h.Notes(from: seen));
            Assert.Equal(once, File.ReadAllText(f));
        }
        finally { Done(f); }
    }

    [Fact]
    public void ObserverTurnsFogOffAndFreesTheCameraOnceMatchedKeepsThemAndSetsThemAgainForANewBattle()
    {
        var f = Replay("watch-observer");
        try
        {
            ClickWatch(f);
            h.Run("wait 0.2");
            // Just after the start the fog is still on and the camera recorded; the observer
            // changes both within 2.5 s.
            Assert.Contains("fog on", Screen);
            Assert.Contains("recorded, locked", Screen);
            h.Run("wait 2.5");
            Assert.Contains("fog off", Screen);
            Assert.Contains("free\n", Screen);
            // The game turns them back: the observer sets them again within 2 s.
            Plugin.Run("ToggleFogOfWar", "true");
            StandInGame.Service._cameraManager._recoder._IsPlayback_k__BackingField = true;
            Assert.Contains("fog on", Screen);
            h.Run("wait 2.1");
            Assert.Contains("fog off", Screen);
            Assert.Contains("free\n", Screen);
            // The controls turn them back: they stay so.
            h.Run("key F10", "click \"Fog: off\"", "click \"Camera: free\"", "wait 4.5");
            Assert.Contains("fog on", Screen);
            Assert.Contains("recorded\n", Screen);
            h.Run("end");
            // A new watch starts again from the observer's fog-off, free-camera defaults.
            ClickWatch(f);
            h.Run("wait 2.5");
            Assert.Contains("fog off", Screen);
            Assert.Contains("free\n", Screen);
        }
        finally { Done(f); }
    }

    [Fact]
    public void ReplayControlsChangeSpeedPauseFogCameraAndPointOfView()
    {
        var f = Replay("watch-controls");
        try
        {
            ClickWatch(f);
            // One Slower step from the normal speed gives x0.5, shown both in the controls and in
            // the game line.
            h.Run("wait 2.5", "key F10", "click \"Slower\"");
            Assert.Contains("speed x0.5   tick", Screen);
            Assert.Contains("game   speed x0.5", Screen);
            h.Run("click \"Pause\"");
            // The tick is noted at the pause and is still the same after a second of waiting.
            int tick = StandInGame.Service.BattleView.CurrentTick;
            h.Run("wait 1");
            Assert.Contains("speed paused   tick " + tick, Screen);
            // Play resumes at x0.5, and two Faster steps give x1 and then x2, after which the tick
            // has moved on.
            h.Run("click \"Play\"", "click \"Faster\"", "click \"Faster\"");
            Assert.Contains("speed x2   tick", Screen);
            Assert.True(StandInGame.Service.BattleView.CurrentTick > tick);
            h.Run("click \"Fog: off\"");
            Assert.Contains("fog of war on", Screen);
            Assert.Contains("game   fog on", Screen);
            h.Run("click \"Camera: free\"");
            Assert.Contains("Camera: recorded (click for free camera)", Screen);
            Assert.Contains("recorded\n", Screen);
            // View as moves the point of view from Gorbag to Cato, the slot 2 player on team 2.
            h.Run("click \"View as\"");
            var s = Screen;
            Assert.Contains("  Gorbag [Ork]  team 1", s);
            Assert.Contains("> Cato [SpaceMarine]  team 2", s);
            Assert.Contains("viewing as Cato [SpaceMarine] (slot 2, team 2)", s);
            Assert.Contains("point of view: slot 2, player 102, team 2, camera of slot 2", s);
        }
        finally { Done(f); }
    }

    [Fact]
    public void F7ShowsAndHidesTheGameHudWhileWatchingAndLeavingTheReplayShowsIt()
    {
        const string panels = "hidden HUD panels: UnitBar, EntityContextMenu, ResourceBar, LastStandModule, MatchStateInfoModule, InfoModule\n";
        const string notice = "Game HUD hidden by Dow4Observer.  F7 shows it";
        var f = Replay("watch-hud");
        try
        {
            ClickWatch(f);
            h.Run("wait 1.5");
            Assert.Contains(panels, Screen);
            Assert.Contains(notice, Screen);
            // The HUD tree is also dumped to hud_tree.txt, with each panel indented under its
            // parent.
            Assert.Contains("InGameHud\n  UnitBar\n", File.ReadAllText(h.PluginFile("hud_tree.txt")));
            h.Run("key F7");
            Assert.Contains("hidden HUD panels: none", Screen);
            Assert.DoesNotContain(notice, Screen);
            // A second F7 hides the panels again within the 1.1 s wait.
            h.Run("key F7", "wait 1.1");
            Assert.Contains(panels, Screen);
            h.Run("end");
            // Ending the replay stops the hiding, so the game HUD comes back and the notice goes.
            Assert.False(NativeHud.Hiding);
            Assert.DoesNotContain(notice, Screen);
        }
        finally { Done(f); }
    }
}
