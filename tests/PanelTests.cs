/*
 * The observer panels while a replay is watched: the event feed (F3), match stats (F4), the
 * research panel (F5) and the unit inspector (F6), and the rules they rest on. Each test writes a
 * small replay in the stand-in's layout, watches it through F10 and its Watch button, reads what
 * the panels drew, and ends the replay.
 */
using System.Text.RegularExpressions;
using KingArt.Application;
using UnityEngine;
using Xunit;

namespace Dow4Observer.Tests;

[Collection("game")]
public class PanelTests : IDisposable
{
    readonly Harness h;
    public PanelTests(Harness h) => this.h = h;

    const string Units = """
        {"id":20,"type":"Unit","ident":"unit_ork_boyz","slot":1,"x":-50,"y":4,"max":5},{"id":21,"unit":20,"hp":100,"armor":1},
        {"id":26,"type":"Unit","ident":"unit_ork_boyz","slot":1,"x":-60,"y":14,"max":5},{"id":27,"unit":26,"hp":100},
        {"id":30,"type":"Unit","ident":"unit_ork_deff_dread","slot":1,"x":-56,"y":-6,"max":1},{"id":31,"type":"Vehicle","unit":30,"hp":900},
        {"id":60,"type":"Unit","ident":"unit_spm_tactical_squad","slot":2,"x":50,"y":2,"max":5,"pen":2,"vet":[1,150,400]},
        {"id":61,"unit":60,"hp":150,"armor":3,"invuln":0.2},{"id":62,"unit":60,"hp":150,"armor":3,"invuln":0.2},
        {"id":70,"type":"Unit","ident":"unit_spm_predator","slot":2,"x":58,"y":-8,"max":1},{"id":71,"type":"Vehicle","unit":70,"hp":1200,"armor":7},
        {"id":11,"type":"Building","ident":"bdg_ork_boyz_hut","slot":1,"x":-64,"y":12,"hp":1500},
        {"id":12,"type":"Building","ident":"bdg_ork_generator","slot":1,"x":-70,"y":-14,"hp":800},
        {"id":50,"type":"Building","ident":"bdg_spm_hq","slot":2,"x":80,"y":0,"hp":4500},
        {"id":90,"type":"Building","ident":"point_power_ruins","point":true,"x":0,"y":30},
        {"id":91,"type":"Building","ident":"point_req_ruins","point":true,"x":0,"y":-30}
        """;

    string file;

    /// <summary>Watches a replay of the example map with these entities and events, from the F10 list.</summary>
    void Watch(string entities, string events)
    {
        h.Run("wait 16");    // past the Watch button's cooldown left by an earlier watch
        file = Path.Combine(h.ReplayDir, "panels-" + Guid.NewGuid().ToString("N")[..8] + ".replay");
        File.WriteAllText(file, """
            {"Version":"1.2.0.48813+standin","Scenario":"mp_AncientRuins_2p_01","Seed":1,"Battle":{"scenario":"mp_AncientRuins_2p_01","localSlot":1,"savedAt":2000,
            "players":[{"slot":1,"team":1,"faction":"Ork","name":"Gorbag"},{"slot":2,"team":2,"faction":"SpaceMarine","name":"Cato"}],
            """ + $"\"entities\":[{entities}],\"events\":[{events}]}}}}");
        File.SetLastWriteTime(file, DateTime.Now.AddHours(1));    // first row of the list
        h.ClickWatch();
        h.Run("wait 0.5");
        Assert.True(AutoSave.Watching && StandInGame.Service.IsBattleRunning);
    }

    /// <summary>Ends the replay, whatever the test did, and drops its file.</summary>
    public void Dispose()
    {
        if (file == null) return;
        h.Run("end", "wait 1", "sleep 0.5");
        File.Delete(file);
    }

    static string Click(Rect r) => $"click {(int)r.center.x} {(int)r.center.y}";
    static List<string> Labels() => EngineLoop.LastRepaint.Where(d => d.Kind is "label" or "button").Select(d => Plain(d.Text)).ToList();
    static string Plain(string s) => Regex.Replace(s, "<[^>]+>", "");
    static EngineLoop.Drawn Label(string text) => EngineLoop.LastRepaint.Last(d => d.Text.Contains(text));

    /// <summary>The feed's rows (its six newest), oldest first.</summary>
    static List<string> Feed()
    {
        var l = EngineLoop.LastRepaint.Where(d => d.Kind == "label").ToList();
        return l.Skip(l.FindIndex(d => d.Text.StartsWith("Events    ")) + 1).TakeWhile(d => d.Text.StartsWith("<color=#ffffff70>")).Select(d => Plain(d.Text)).ToList();
    }

    [Fact]
    public void EventFeedListsWhatHappenedAndAClickOnARowMovesTheCamera()
    {
        Watch(Units, """
            {"t":32,"do":"capture","id":90,"slot":1},{"t":48,"do":"destroy","id":20,"by":61},
            {"t":64,"do":"stratagem","slot":2,"ident":"strat_spm_orbital_strike"}
            """);
        h.Run("wait 6");
        var rows = Feed();
        Assert.Contains(rows, r => Regex.IsMatch(r, @"^0:0\d  Gorbag captured a power point$"));
        Assert.Contains(rows, r => Regex.IsMatch(r, @"^0:0\d  Gorbag lost Boyz  \(250\)$"));
        h.Run(Click(Label("captured a power point").Rect));
        Assert.Contains("camera focus (0, 0, 30)", StandInGame.Describe());
        h.Run("key F3");
        Assert.DoesNotContain(Labels(), l => l.StartsWith("Events"));
        h.Run("key F3");
        Assert.Contains(Labels(), l => l.StartsWith("Events"));
    }

    [Fact]
    public void MatchStatsShowTheTabsAndScrollALongProductionQueue()
    {
        // Cato builds thirteen kinds of building at once, two of them the same; Gorbag banks more.
        var builds = string.Join(",", Enumerable.Range(1, 12).Select(i => $$"""{"id":{{100 + i}},"type":"Building","ident":"bdg_spm_b{{i}}","slot":2,"x":{{10 * i}},"y":50,"build":0.1}"""));
        Watch(Units + """
            ,{"id":113,"type":"Building","ident":"bdg_spm_generator","slot":2,"x":0,"y":70,"build":0.3},
            {"id":114,"type":"Building","ident":"bdg_spm_generator","slot":2,"x":20,"y":70,"build":0.7},
            """ + builds, """
            {"t":0,"do":"resources","slot":1,"res":{"Requisition":[400,2000,2.5,2.0]}},{"t":0,"do":"resources","slot":2,"res":{"Requisition":[300,2000,2.0,2.0]}}
            """);
        h.Run("wait 3");
        Assert.Contains("1-11 of 13  (wheel)", Labels());
        var gen = EngineLoop.LastRepaint.ToList().FindIndex(d => d.Text.Contains("Generator") && d.Text.Contains("x2"));
        Assert.True(gen > 1);
        // the merged line's bar shows the furthest progress: the fill drawn over its track
        Assert.Equal(0.7f, EngineLoop.LastRepaint[gen - 1].Rect.width / EngineLoop.LastRepaint[gen - 2].Rect.width, 2);
        h.Run("move 960 200", "wheel 1");
        Assert.Contains("2-12 of 13  (wheel)", Labels());
        h.Run("click \"Down\"", "click \"Down\"");
        Assert.Contains("3-13 of 13  (wheel)", Labels());
        h.Run("click \"Up\"");
        Assert.Contains("2-12 of 13  (wheel)", Labels());
        h.Run("click \"Up\"");

        h.Run("click \"Economy\"");
        var gorbag = Label("+150");
        Assert.Contains("f0d890", gorbag.Text);                         // the better income, highlighted
        Assert.DoesNotContain("f0d890", Label("+120").Text);
        h.Run("click \"Army\"", "wait 12");
        Assert.Contains(Labels(), l => l.StartsWith("army value, last 0:"));
        Assert.Contains("Squads on the field", Labels());
        h.Run("click \"Combat\"");
        Assert.Contains("Models reinforced", Labels());
        h.Run("click \"Map\"");
        Assert.Contains("Points held", Labels());
        h.Run("click \"Production\"");
    }

    [Fact]
    public void ResearchPanelPagesWhatIsDoneNewestFirstAndShowsProgressAndTooltips()
    {
        var done = string.Join(",", Enumerable.Range(1, 9).Select(i => $$"""{"t":{{32 * i}},"do":"research","id":50,"ident":"res_spm_topic_a{{i}}","progress":1}"""));
        Watch(Units, done + """,{"t":16,"do":"research","id":50,"ident":"res_spm_bolter_drill","progress":0.4}""");
        h.Run("wait 20");
        var l = Labels();
        Assert.Contains("Bolter Drill  40%", l);
        Assert.Contains("researched 1-8 of 9", l);
        Assert.True(l.FindIndex(s => s.EndsWith("Topic A9")) < l.FindIndex(s => s.EndsWith("Topic A2")));
        Assert.DoesNotContain(l, s => s.EndsWith("Topic A1"));
        h.Run("click \"Older\"");
        Assert.Contains(Labels(), s => s.EndsWith("Topic A1"));
        Assert.Contains("researched 9-9 of 9", Labels());
        h.Run("click \"Newer\"");
        h.Run(Click(Label("Bolter Drill").Rect).Replace("click", "move"));
        Assert.Contains("Bolter accuracy +10%.", Labels());           // from descriptions.tsv
    }

    [Fact]
    public void UnitInspectorShowsTheHoveredUnitAndHoldsAPinUntilTheGroundIsClicked()
    {
        Watch(Units, """{"t":16,"do":"upgrade","id":60,"ident":"upg_spm_plasma_gun","progress":1}""");
        h.Run("wait 2", "hover 61", "wait 0.5");
        var l = Labels();
        Assert.Contains("Tactical Squad    hover · click to pin · F6 hide   [-]", l);
        foreach (var s in new[] { "Cato   Line infantry", "300 / 300", "2/5", "Rank 1", "20%", "Invuln save", "Speed", "340", "30 m", "Plasma Gun" })
            Assert.Contains(s, l);
        h.Run("click 960 700", "hover 70", "wait 0.5");
        Assert.Contains(Labels(), s => s.StartsWith("Tactical Squad    pinned"));
        h.Run("click 1600 300", "wait 0.5");                          // on the inspector itself
        Assert.Contains(Labels(), s => s.StartsWith("Tactical Squad    pinned"));
        h.Run("hover 0", "click 960 700", "hover 70", "wait 0.5");
        l = Labels();
        Assert.Contains("Predator    hover · click to pin · F6 hide   [-]", l);
        Assert.Contains("Cato   Battle tank", l);
        h.Run("key F6");
        Assert.DoesNotContain(Labels(), s => s.StartsWith("Predator"));
        h.Run("key F6", "hover 0");
    }

    /// <summary>What the feed reports for these events, and what it must not.</summary>
    [Theory]
    // losses of one side a few ticks apart are one row; later, or of the other side, rows of their own
    [InlineData("""
        {"t":48,"do":"destroy","id":20},{"t":64,"do":"destroy","id":26},{"t":200,"do":"destroy","id":30},{"t":208,"do":"destroy","id":70}
        """, "Gorbag lost 2 squads  (500)|Gorbag lost Deff Dread  (420)|Cato lost Predator  (500)", "Gorbag lost Boyz")]
    // a building replaced at its spot is paired, one that vanished is lost, a new one elsewhere is started
    [InlineData("""
        {"t":48,"do":"remove","id":12},{"t":48,"do":"destroy","id":11},{"t":48,"do":"spawn","e":[
        {"id":13,"type":"Building","ident":"bdg_ork_big_generator","slot":1,"x":-70,"y":-14,"build":0.1},
        {"id":14,"type":"Building","ident":"bdg_ork_boyz_hut","slot":1,"x":-30,"y":20,"build":0.1}]},{"t":96,"do":"build","id":13,"progress":1}
        """, "Gorbag turned Generator into Big Generator|Gorbag lost Boyz Hut|Gorbag started Boyz Hut|Gorbag built Big Generator", "lost Generator|started Big Generator")]
    // a point captured, then lost to nobody; a point taken straight from its holder is the taker's capture only
    [InlineData("""
        {"t":32,"do":"capture","id":90,"slot":1},{"t":64,"do":"capture","id":90,"slot":0},{"t":96,"do":"capture","id":91,"slot":1},{"t":128,"do":"capture","id":91,"slot":2}
        """, "Gorbag captured a power point|Gorbag lost a power point|Gorbag captured a requisition point|Cato captured a requisition point", "Gorbag lost a requisition point")]
    // research done before watching began is no news; research done while watching is
    [InlineData("""
        {"t":0,"do":"research","id":50,"ident":"res_spm_topic_old","progress":1},{"t":48,"do":"research","id":50,"ident":"res_spm_topic_new","progress":1}
        """, "Cato researched Topic New", "Topic Old")]
    public void FeedRules(string events, string expected, string unexpected)
    {
        Watch(Units, events);
        h.Run("wait 16");
        var rows = Feed().Select(r => r[(r.IndexOf("  ") + 2)..]).ToList();
        foreach (var e in expected.Split('|')) Assert.Contains(e, rows);
        foreach (var u in unexpected.Split('|')) Assert.DoesNotContain(rows, r => r.Contains(u));
    }

    [Fact]
    public void NamesOutsideTheTablesComeFromTheIdsOwnWords()
    {
        Assert.Equal("Kustom", Names.Of("strat_ork_kustom"));
        Assert.Equal("Kustom Shoota", Names.Of("strat_ork_kustom_shoota"));
        Assert.Equal("sm__x", Names.Of("sm__x"));
    }

    [Fact]
    public void UnitStatsAreFoundByIdentifierWithOrWithoutPrefixInAnyCaseOrByItsStart()
    {
        Assert.Equal(500f, Inspect.Value("unit_spm_predator"));
        Assert.Equal(500f, Inspect.Value("spm_predator"));
        Assert.Equal(250f, Inspect.Value("UNIT_ORK_BOYZ"));
        Assert.Equal(420f, Inspect.Value("unit_ork_deff"));
        Assert.Equal(340f, Inspect.Value("spm_tactical"));
        Assert.Equal(0f, Inspect.Value("unit_nec_warriors"));
        Assert.Equal(0f, Inspect.Value(""));
    }
}
