/*
 * Job 10, the observer bar (F9): in a watched replay the UGUI bar shows a panel per player, F9
 * hides and shows it, and after a UGUI failure the IMGUI bar of Hud.Draw takes its place.
 */
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace Dow4Observer.Tests;

[Collection("game")]
public class ObserverBarTests
{
    readonly Harness h;
    public ObserverBarTests(Harness h) => this.h = h;

    static readonly string[] Bar =
    {
        "Gorbag  (POV)", "Orks", "WAAAGH!", "60/100", "3 units   Boyz x2 8/10 100%   Deff Dread 1/1 100%",
        "Cato", "Space Marines", "COMMAND", "1/10", "2 units   Predator 1/1 100%   Tactical Squad 3/5 87%", "Orbital Strike",
    };

    /// <summary>
    /// Plays the example battle live, saves it from the F10 list, leaves it and watches the newest
    /// replay (the first Watch row) up to tick ~430.
    /// </summary>
    void Watch()
    {
        h.Reset();
        h.Run("battle battles/ancient_ruins.json", "wait 34", "key F10", "click \"Save match\"", "end", "sleep 1", "wait 1");
        h.ClickWatch();
        h.Run("wait 27");
        Assert.True(AutoSave.Watching);
    }

    static List<string> Texts() => EngineLoop.VisibleTexts().ToList();

    [Fact]
    public void WatchedReplayShowsEachPlayersBarAndF9TogglesIt()
    {
        Watch();
        try
        {
            var shown = Texts();
            foreach (var t in Bar) Assert.Contains(t, shown);
            // Noosphere pips are the Adeptus Mechanicus meter; Necrons get the command meter.
            var g = KingArt.Application.StandInGame.Service;
            Assert.Equal("NOOSPHERE", Meters.Faction(g, KingArt.BattleLib.Factions.BattleSlotId.Slot2, KingArt.BattleLib.Config.Faction.AdeptusMechanicus).Label);
            Assert.Equal("COMMAND", Meters.Faction(g, KingArt.BattleLib.Factions.BattleSlotId.Slot1, KingArt.BattleLib.Config.Faction.Necron).Label);
            Assert.Contains(shown, t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^Waaagh! \d+s$"));   // on cooldown
            // Each panel's texts follow its own player: the Orks' army and stratagem before Cato.
            Assert.True(shown.IndexOf("Gorbag  (POV)") < shown.FindIndex(t => t.StartsWith("Waaagh")));
            Assert.True(shown.FindIndex(t => t.StartsWith("Waaagh")) < shown.IndexOf("Cato"));
            Assert.True(Ugui.Active);
            // A working UGUI bar keeps the IMGUI one away.
            Assert.DoesNotContain(EngineLoop.LastRepaint, d => d.Text == "Gorbag");

            h.Run("key F9");
            Assert.Empty(Texts());
            Assert.False(Ugui.Active);
            h.Run("key F9", "wait 1");
            Assert.Equal(shown.Count, Texts().Count);
            Assert.Contains("Cato", Texts());
        }
        finally { Hud.Visible = true; h.Run("end", "wait 1"); }
        // The observer ends with the replay, and the bar goes with it.
        Assert.Empty(Texts());
        Assert.False(Ugui.Active);
    }

    [Fact]
    public void AfterTheUguiBarFailsTheImguiBarDraws()
    {
        Watch();
        try
        {
            Assert.Contains("Gorbag  (POV)", Texts());
            // A player's name text goes (destroyed from outside the plugin); the next refresh writes
            // to it, which the engine answers with an exception.
            var name = Resources.FindObjectsOfTypeAll(Il2CppType.Of<TextMeshProUGUI>())
                .Select(o => o.TryCast<TextMeshProUGUI>()).First(t => t.text == "Gorbag  (POV)");
            UnityEngine.Object.Destroy(name.gameObject);
            h.Run("wait 1");

            Assert.True(Ugui.Failed);
            Assert.False(Ugui.Active);
            Assert.Empty(Texts());
            var drawn = EngineLoop.LastRepaint.Select(d => d.Text).ToList();
            foreach (var t in new[] { "Gorbag", "Orks   (POV)", "Boyz x2   Deff Dread", "Cato", "Space Marines", "Predator   Tactical Squad" })
                Assert.Contains(t, drawn);
            const string failed = "observer bar failed, drawing the fallback: The object of type 'TextMeshProUGUI' has been destroyed";
            Assert.Contains(failed, h.Notes(failed));

            // F9 hides the fallback as well.
            h.Run("key F9");
            Assert.DoesNotContain(EngineLoop.LastRepaint, d => d.Text == "Cato");
            h.Run("key F9");
            Assert.Contains(EngineLoop.LastRepaint, d => d.Text == "Cato");
        }
        finally
        {
            // The failure lasts for the rest of the run; this process runs other tests after it.
            Ugui.Failed = false;
            Hud.Visible = true;
            h.Run("end", "wait 1");
        }
    }
}
