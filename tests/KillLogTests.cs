/*
 * Kill log (job 17): squads, vehicles, aircraft, abilities and buildings destroyed, with the
 * killer's squad and slot, the weapon and the ability, and reinforcements resolved to their unit,
 * in the block an autosave embeds; the block replaced by a newer one; none for another scenario.
 */
using System.Text.Json;
using Xunit;

namespace Dow4Observer.Tests;

public class KillLogTests
{
    [Fact]
    public void SavedReplayHoldsEveryKillWithItsKillerAndTheReinforcement()
    {
        var f = Fresh.Match.Value;
        var text = File.ReadAllText(Path.Combine(f.ReplayDir, f.Replays().Single(n => n.EndsWith("_AncientRuins.replay"))));
        var k = JsonDocument.Parse(text).RootElement.GetProperty("Dow4Kills");
        var strings = k.GetProperty("strings").EnumerateArray().Select(s => s.GetString()).ToArray();
        string Text(JsonElement i) => i.GetInt32() < 0 ? "-" : strings[i.GetInt32()];
        var kills = k.GetProperty("kills").EnumerateArray().Select(r => r.EnumerateArray().ToArray())
            .Select(r => string.Join(",", r.Take(6).Select(i => i.GetInt32())) + "," + Text(r[6]) + "," + Text(r[7])).ToList();
        // tick, kind (0 squad, 1 vehicle, 2 aircraft/ability, 3 building), victim squad, slot, killer squad, slot, weapon, ability
        Assert.Contains("400,0,60,2,20,1,wpn_ork_slugga,-", kills);       // a marine, by a boy of squad 20
        Assert.Equal(5, kills.Count(r => r == "560,0,20,1,60,2,wpn_spm_bolter,-"));   // the boyz squad, by the tactical squad
        Assert.Contains("720,3,11,1,70,2,wpn_spm_lascannon,abi_spm_orbital_strike", kills);
        Assert.Contains("1200,1,31,1,70,2,wpn_spm_lascannon,-", kills);
        Assert.Contains("1800,2,80,1,70,2,wpn_spm_lascannon,-", kills);
        Assert.Contains("1900,2,85,2,0,0,-,-", kills);
        Assert.Equal("[[480,60,2]]", k.GetProperty("reinf").GetRawText());   // model 65 joined squad 60
        var squads = k.GetProperty("squads").EnumerateArray().Select(s => s.GetRawText()).ToList();
        Assert.Contains("[80,1,\"unit_ork_dakkajet\",1700,2]", squads);
        Assert.Contains("[60,2,\"unit_spm_tactical_squad\",-1,0]", squads);
        Assert.Equal(1900, KillLog.CoveredTo(text));
    }

    [Fact]
    public void EmbedReplacesAnOldBlockAndCoveredToReadsTheNewOne()
    {
        const string json = "{\"Scenario\":\"mp_X\",\"Battle\":{\"events\":[{\"t\":1}]}}";
        Assert.Equal(-1, KillLog.CoveredTo(json));
        var once = KillLog.Embed(json, "{\"v\":1,\"to\":1200,\"kills\":[[1]]}");
        Assert.Equal(1200, KillLog.CoveredTo(once));
        var twice = KillLog.Embed(once, "{\"v\":1,\"to\":2400,\"kills\":[[2]]}");
        Assert.Equal(2400, KillLog.CoveredTo(twice));
        Assert.Equal(json[..^1] + ",\"Dow4Kills\":{\"v\":1,\"to\":2400,\"kills\":[[2]]}}", twice);
        Assert.Equal(0, KillLog.CoveredTo("{\"a\":1,\"Dow4Kills\":{\"v\":1}}"));
    }
}

[Collection("game")]
public class KillLogScenarioTests
{
    readonly Harness h;
    public KillLogScenarioTests(Harness h) => this.h = h;

    [Fact]
    public void KillLogGoesOnlyToAReplayOfItsScenario()
    {
        h.Run("battle battles/ancient_ruins.json", "wait 30");
        try
        {
            Assert.True(KillLog.Kills > 0);
            Assert.True(KillLog.Matches("MP_ANCIENTRUINS_2P_01"));
            Assert.False(KillLog.Matches("mp_Other_2p_01"));
            Assert.False(KillLog.Matches(""));
            // A culture with its own minus sign still writes JSON numbers, as a rebuilt squad's tick -1.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("sv-SE");
            try { Assert.Contains(JsonDocument.Parse(KillLog.Json()).RootElement.GetProperty("squads").EnumerateArray(), s => s[3].GetInt32() == -1); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        }
        finally { h.Run("end"); }
    }
}
