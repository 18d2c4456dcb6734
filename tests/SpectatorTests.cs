/*
 * Tests that a lobby with a third user in a spectator slot makes the game start on a map config
 * with a third slot, gives each slot its own team, turns the observer on and writes a report, and
 * that the map's plain two-slot config returns for starts without a spectator. Other tests call
 * the lobby check, team fix, patch and restore directly on hand-built lobby messages and configs.
 * All of them share one cached scenario config of a single map. Between battles it holds three
 * slots, so a test that changes it must leave three slots behind.
 */
using System.Reflection;
using KingArt.Application;
using KingArt.BattleLib.Config;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Util;
using KingArt.KaosClient.Public.Messages.Lobby;
using Xunit;

namespace Dow4Observer.Tests;

/// <summary>Job 18: spectator maps, lobby starts and the spectator report.</summary>
[Collection("game")]
public class SpectatorTests
{
    /// <summary>
    /// The one map that has a spectator map. Every slot-count check here is on this map's configs.
    /// </summary>
    const string Map = "mp_AncientRuins_2p_01";
    readonly Harness h;
    public SpectatorTests(Harness h) => this.h = h;

    static int Slots(ScenarioConfig c) => c.BattleSlotsConfig.BattleSlotConfigs.Count;
    /// <summary>
    /// The loader returns one cached instance for these arguments, which is why the Assert.Same
    /// checks below can compare it with the config the game started on.
    /// </summary>
    static ScenarioConfig Cached => BattleSerializationUtil.LoadScenarioConfig(Map, true, true);

    [Fact]
    public void LobbyWithSpectatorFixesTeamsSwapsMapReportsAndTurnsObserverOn()
    {
        var report = h.PluginFile("spectest.txt");
        var flag = h.PluginFile("spectator_maps_off");
        h.Reset();
        try
        {
            // The lobby file has three users. The six-second wait gives the lobby start, the team
            // fix and the report time to finish.
            h.Run("lobby battles/spectator_lobby.json", "wait 6");
            var g = StandInGame.Service;
            Assert.Contains(g.ScenarioConfig.BattleSlotsConfig.BattleSlotConfigs, s => (int)s.BattleSlotId == 3 && s.DisplayName == "SpectatorBattleSlot");
            var ops = g.BattleView.BattleParticipantSystemActor._battleParticipantSystem.Operators.Values;
            // After the team fix each slot's team equals its slot number, so the spectator in slot
            // 3 is on a team of its own.
            Assert.Equal(new[] { "1:1", "2:2", "3:3" }, ops.Select(o => $"{(int)o.AssignedSlot.Id}:{o.AssignedSlot.TeamId}").OrderBy(x => x));
            Assert.Contains("lobby teams: slot1 player team 1->1 slot2 AI team 1->2 slot3 player team 1->3", h.Notes("lobby teams:"));
            Assert.Contains("spectator map swapped in at StartMultiplayer: " + Map, h.Notes("swapped in at StartMultiplayer"));
            Assert.True(Spectator.Local);
            Assert.True(Observer.On);
            // Players leaves out the spectator slot, so only slots 1 and 2 count as the match's
            // players.
            Assert.Equal(new[] { 1, 2 }, ReplayControl.Players(g).Select(o => (int)o.AssignedSlot.Id));
            var screen = h.Run("screen");
            Assert.Contains("Cato", screen);
            Assert.DoesNotContain("Watcher", screen);
            Assert.Contains("fog off", screen);
            var lines = File.ReadAllLines(report);
            // The first report line gives the local slot, whether the spectator UI is on, and each
            // slot's player, team and unit counts; the spectator slot has no counts.
            Assert.Contains("local=3 spectatorUI=True | slot1 Gorbag team=1 Ork structures=3 units=2 | slot2 Cato team=2 SpaceMarine structures=3 units=2 | slot3 Watcher team=3", lines[0]);

            h.Run("end", "wait 1");
            Assert.EndsWith("BATTLE ENDED", File.ReadAllLines(report).Last());
            Assert.False(Observer.On);

            // A live start without a spectator gets the original map back; the maps return after it.
            h.Run("battle battles/ancient_ruins.json", "wait 1");
            // A live start without a spectator runs on the cached config itself, swapped back to
            // two slots.
            Assert.Same(Cached, g.ScenarioConfig);
            Assert.Equal(2, Slots(Cached));
            // The single-player config of the map gets its own originals back, not the multiplayer one's.
            var single = BattleSerializationUtil.LoadScenarioConfig(Map, false, true);
            Spectator.RestoreOriginal(single, "test");
            Assert.NotSame(Cached.BattleSlotsConfig, single.BattleSlotsConfig);
            h.Run("end", "wait 1");
            // Once the battle ends, the spectator slots are back in the cached config.
            Assert.Equal(3, Slots(Cached));

            // With spectator_maps_off the next application patches nothing: the spectator is left out.
            File.WriteAllText(flag, "");
            // With the flag file present, the swap made after this battle ends does nothing, so
            // the cached config keeps two slots.
            h.Run("battle battles/ancient_ruins.json", "wait 1", "end", "wait 1");
            Assert.Equal(2, Slots(Cached));
            h.Run("lobby battles/spectator_lobby.json", "wait 1");
            // The lobby start now runs on two slots, so no operator is put into slot 3 and no
            // spectator is local.
            Assert.Equal(2, Slots(g.ScenarioConfig));
            Assert.False(Spectator.Local);
            Assert.DoesNotContain(g.BattleView.BattleParticipantSystemActor._battleParticipantSystem.Operators.Values, o => (int)o.AssignedSlot.Id == 3);
            h.Run("end", "wait 1");
        }
        finally
        {
            File.Delete(flag);
            // Calls the private ApplyMaps with false once the flag file is deleted; the check
            // after the finally expects the cached config to have three slots again.
            typeof(Spectator).GetMethod("ApplyMaps", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { false });
        }
        Assert.Equal(3, Slots(Cached));
    }

    [Fact]
    public void LobbyCheckAndTeamFixSkipUsersWithoutANumericSlot()
    {
        // Builds a lobby user whose properties carry a slot id and a team, both as strings, as the
        // lobby sends them.
        LobbyUser User(string slot, string team = "1") => new() { Name = "u" + slot, Properties = new() { ["BattleSlotId"] = slot, ["Team"] = team } };
        var noProps = new LobbyUser { Name = "none", Properties = null };
        var bad = User("x");
        var second = User("2");
        // Covers a user with null properties, one built bare, one whose slot is not a number, and
        // a normal one in slot 2.
        var msg = new LobbyGameStartRequestedMessage { FullLobbyState = new LobbyState { Users = { noProps, new LobbyUser(), bad, second } } };

        // No user has slot 3 yet, so neither the message nor a null message counts as having a
        // spectator.
        Assert.False(Spectator.LobbyHasSpectator(msg));
        Assert.False(Spectator.LobbyHasSpectator(null));
        msg.FullLobbyState.Users.Add(User("3", "2"));
        Assert.True(Spectator.LobbyHasSpectator(msg));

        // For numeric slots the team becomes the slot number, so slot 3 moves from team 2 to team
        // 3. The user with slot "x" keeps team 1, and null properties stay null.
        Spectator.FixLobbyTeams(msg, new ScenarioConfig { Identifier = Map });
        Assert.Equal("1", bad.Properties["Team"]);
        Assert.Equal("2", second.Properties["Team"]);
        Assert.Equal("3", msg.FullLobbyState.Users.Last().Properties["Team"]);
        Assert.Null(noProps.Properties);

        // A map without a spectator map file keeps its lobby teams.
        var other = User("1", "2");
        // This map has no spectator map file, so team "2" in slot 1 is left as it is.
        Spectator.FixLobbyTeams(new LobbyGameStartRequestedMessage { FullLobbyState = new LobbyState { Users = { other } } }, new ScenarioConfig { Identifier = "mp_Other_2p" });
        Assert.Equal("2", other.Properties["Team"]);
    }

    [Fact]
    public void SwapKeepsASlotAlreadyThereAndRestoreNeedsAStoredOriginal()
    {
        // A config of the map read afresh has no spectator slot: the swap puts the map's slots in once.
        var fresh = BattleSerializationUtil.LoadScenarioConfig(Map, true, false);
        Assert.Equal(2, Slots(fresh));
        Spectator.PatchStarting(fresh, "first");
        var slots = fresh.BattleSlotsConfig;
        Assert.Equal(3, Slots(fresh));
        // A second patch finds three slots already there and keeps the same slot object instead of
        // inserting them again.
        Spectator.PatchStarting(fresh, "second");
        Assert.Same(slots, fresh.BattleSlotsConfig);
        Assert.Contains("spectator map already in place at second: " + Map, h.Notes("already in place at second"));

        // A spectator map of a name with no stored original stays as it is.
        var unknown = new ScenarioConfig { Identifier = "mp_Unknown_2p", _BattleSlotsConfig_k__BackingField = slots };
        Spectator.RestoreOriginal(unknown, "test");
        Assert.Same(slots, unknown.BattleSlotsConfig);
        Assert.Contains("no original map stored for mp_Unknown_2p at test", h.Notes("no original map stored for mp_Unknown_2p"));
    }
}
