/*
 * Runs a polled add-on cycle: Tick, called repeatedly, waits for a start delay and then, every
 * quarter second, runs the autorun file once, overlays the spectator map files on the loaded
 * scenario configs, and watches for battles starting and ending. ApplyMaps fills modJson and
 * originals. The lobby and startup hooks (LobbyHasSpectator, FixLobbyTeams, SetupHasSpectator,
 * RestoreOriginal, PatchStarting) read those two maps to fix team numbers or to swap a config
 * between its original and its spectator slots and teams. A restore sets restoredSince, which
 * makes OnBattleEnd reapply the maps. While a spectator match runs, Report appends per-slot entity
 * counts to the report file every five seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime;
using Newtonsoft.Json;
using UnityEngine;
using KingArt.Application;
using KingArt.BattleLib;
using KingArt.BattleLib.Config;
using KingArt.BattleLib.Util;
using KingArt.BattleLib.Actors;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Players;
using KingArt.BattleLib.Entities;

namespace Dow4Observer
{
    // Adds a third, spectating battle slot to maps from local files and
    // tracks the matches that use it.
    internal static class Spectator
    {
        /// <summary>
        /// A slot counts as the spectator slot only when both its id equals Slot and its display
        /// name equals SlotName, so a map whose ordinary third slot has some other name is not
        /// taken for a spectator map.
        /// </summary>
        internal const int Slot = 3;
        const string SlotName = "SpectatorBattleSlot";

        static bool mapsApplied;
        static bool autorunDone;
        /// <summary>
        /// wasRunning holds the previous tick's running state, so battle start and end are each
        /// seen once, on the change.
        /// </summary>
        static bool wasRunning;
        static float nextReport;
        static float nextTick;
        /// <summary>
        /// Captured at battle start so that OnBattleEnd can note the scenario without reading the
        /// game object again.
        /// </summary>
        static string lastScenario;

        /// <summary>
        /// solo selects the "maps_solo" folder under Plugin.Dir; otherwise "maps" is used.
        /// </summary>
        static string MapsDir(bool solo) => Path.Combine(Plugin.Dir, solo ? "maps_solo" : "maps");
        static string AutorunPath => Path.Combine(Plugin.Dir, "autorun.txt");
        static string ReportPath => Path.Combine(Plugin.Dir, "spectest.txt");
        static string DisabledFlag => Path.Combine(Plugin.Dir, "spectator_maps_off");

        // True while the live match's config holds the spectator slot.
        internal static bool IsSpectatorMatch(ServiceGame g)
        {
            // A missing slots config or any other exception counts as "not a spectator match", so
            // callers in Tick never see a throw from here.
            try
            {
                var c = g?.ScenarioConfig;
                if (c == null) return false;
                foreach (var s in c.BattleSlotsConfig.BattleSlotConfigs)
                    if (s != null && s.BattleSlotId == (BattleSlotId)Slot && s.DisplayName == SlotName) return true;
            }
            catch { }
            return false;
        }

        // True when the given slot is the spectator slot of a spectator match.
        internal static bool IsSpectatorSlot(ServiceGame g, int slot) => slot == Slot && IsSpectatorMatch(g);

        /// <summary>
        /// Recomputed on every throttled tick; true only while a spectator match runs and the local
        /// player sits in the spectator slot; Report writes it as spectatorUI.
        /// </summary>
        internal static bool Local;

        // Set once an original map was restored, so the spectator maps get
        // applied again when the battle ends.
        static bool restoredSince;

        // Delay after the first tick before anything runs.
        static float readyAt = -1f;

        internal static void Tick()
        {
            if (Plugin.Commands == null) return;
            // The delay clock starts at the first call where Plugin.Commands is set; for example,
            // a first call at 10.0 s gives readyAt 14.0, and nothing runs before then.
            if (readyAt < 0) readyAt = Time.realtimeSinceStartup + 4f;
            if (Time.realtimeSinceStartup < readyAt) return;
            if (Time.realtimeSinceStartup < nextTick) return;
            // Throttles the rest of the method to at most once every 0.25 s of real time.
            nextTick = Time.realtimeSinceStartup + 0.25f;

            // Autorun goes first so a "solo" line can choose the solo folder; when an autorun file
            // exists, RunAutorun applies the maps itself and the next line does nothing.
            if (!autorunDone) RunAutorun();

            if (!mapsApplied) ApplyMaps(false);

            var g = ReplayControl.Game();
            // Besides a running battle, the view and its system actors must be ready;
            // OnBattleStart and Report both read BattleView.
            bool running = g != null && g.IsBattleRunning && g.BattleView != null && g.BattleView.SystemActorsReady;

            if (running && !wasRunning) OnBattleStart(g);
            if (!running && wasRunning) OnBattleEnd(g);
            wasRunning = running;

            Local = running && IsSpectatorMatch(g)
                && g.BattleView.LocalPlayerBattleSlotId == (BattleSlotId)Slot;

            // nextReport is not reset at battle start, so the first report of a match comes on the
            // first tick once five seconds have passed since the last one.
            if (running && IsSpectatorMatch(g) && Time.realtimeSinceStartup >= nextReport)
            {
                nextReport = Time.realtimeSinceStartup + 5f;
                Report(g);
            }
        }

        // Autorun: one command and its arguments per line, blank lines
        // ignored. The file is deleted once read.
        static void RunAutorun()
        {
            // Set before the file is read, so the file is handled at most once per session even if
            // reading throws.
            autorunDone = true;
            if (!File.Exists(AutorunPath)) return;
            var lines = File.ReadAllLines(AutorunPath)
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // The file is deleted before any command runs.
            File.Delete(AutorunPath);
            Plugin.Note("autorun: " + string.Join(" | ", lines));
            // A "solo" line selects the solo test maps.
            ApplyMaps(lines.Any(l => l == "solo"));
            foreach (var line in lines)
            {
                if (line == "solo") continue;
                // Spaces split the command from its arguments; for example, "cmd a  b" gives the
                // command "cmd" with the arguments ["a","b"].
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A failing command is noted and the remaining lines still run.
                try { Plugin.Run(parts[0], parts.Skip(1).ToArray()); }
                catch (Exception ex) { Plugin.Note("autorun " + line + " failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// applied lists the maps patched by the latest ApplyMaps. modJson keeps each map file's
        /// raw JSON by map name, for the lobby fix and PatchStarting. originals is never cleared,
        /// so it keeps each config's first unpatched slots and teams across reapplications.
        /// </summary>
        static readonly List<string> applied = new List<string>();
        static readonly Dictionary<string, string> modJson = new Dictionary<string, string>();
        static readonly Dictionary<IntPtr, (BattleSlotsConfig, Il2CppSystem.Collections.Generic.List<TeamConfig>)> originals
            = new Dictionary<IntPtr, (BattleSlotsConfig, Il2CppSystem.Collections.Generic.List<TeamConfig>)>();

        // For every map file in the maps folder, overlays its battle slots and
        // teams on the loaded single and multiplayer configs, keeping the
        // originals.
        static void ApplyMaps(bool solo)
        {
            // applied and modJson are emptied first; with the disable flag or no folder they stay
            // empty, and FixLobbyTeams and PatchStarting then leave every map alone.
            mapsApplied = true;
            applied.Clear();
            modJson.Clear();
            if (File.Exists(DisabledFlag)) { Plugin.Note("spectator maps disabled (spectator_maps_off present)"); return; }
            string dir = MapsDir(solo);
            if (!Directory.Exists(dir)) { Plugin.Note("no spectator maps folder " + dir); return; }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var s = BattleSerializationUtil.SerializerSettings;
            var scType = Il2CppType.Of<ScenarioConfig>();
            foreach (var f in Directory.GetFiles(dir, "*.json"))
            {
                string name = Path.GetFileNameWithoutExtension(f);
                try
                {
                    string json = File.ReadAllText(f);
                    int patched = 0;
                    // Each map file is tried against both the single-player (false) and the
                    // multiplayer (true) config of the same name.
                    foreach (bool isMP in new[] { false, true })
                    {
                        var cur = BattleSerializationUtil.LoadScenarioConfig(name, isMP, true);
                        if (cur == null) continue;
                        // An original is stored only once per config and only from a config
                        // without the spectator slot, so reapplying after a restore never stores a
                        // patched config as the original. The single-player and multiplayer
                        // configs of a name each keep their own.
                        if (!originals.ContainsKey(cur.Pointer) && !HasSlot(cur))
                            originals[cur.Pointer] = (cur.BattleSlotsConfig, cur.TeamConfigs);
                        // The JSON is deserialized again on each pass, so the two configs receive
                        // separate objects.
                        var mod = JsonConvert.DeserializeObject(json, scType, s)?.TryCast<ScenarioConfig>();
                        if (mod == null) continue;
                        cur._BattleSlotsConfig_k__BackingField = mod.BattleSlotsConfig;
                        cur._TeamConfigs_k__BackingField = mod.TeamConfigs;
                        patched++;
                    }
                    // The JSON is kept even when no config was patched, so the lobby fix and
                    // PatchStarting still act for that map name.
                    modJson[name] = json;
                    if (patched > 0) applied.Add(name);
                    else Plugin.Note("spectator map not patched: " + name);
                }
                catch (Exception e) { Plugin.Note($"spectator map {name} failed: {e}"); }
            }
            Plugin.Note($"spectator maps ({(solo ? "solo test" : "multiplayer")}) applied to {applied.Count} maps in {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// A null slots config throws here; every caller runs it inside a try.
        /// </summary>
        static bool HasSlot(ScenarioConfig sc)
        {
            foreach (var s in sc.BattleSlotsConfig.BattleSlotConfigs)
                if (s != null && s.BattleSlotId == (BattleSlotId)Slot && s.DisplayName == SlotName) return true;
            return false;
        }

        // True when a lobby user, player or AI, has the spectator slot as its
        // BattleSlotId property.
        internal static bool LobbyHasSpectator(KingArt.KaosClient.Public.Messages.Lobby.LobbyGameStartRequestedMessage msg)
        {
            // Returns true at the first user whose BattleSlotId property is the string form of
            // Slot. Otherwise, or on an exception, it notes the result and returns false.
            try
            {
                var users = msg?.FullLobbyState?.Users;
                if (users == null) return false;
                foreach (var u in users)
                {
                    if (u?.Properties == null) continue;
                    if (u.Properties.TryGetValue("BattleSlotId", out var slot)
                        && slot == Slot.ToString())
                    {
                        Plugin.Note("lobby: " + (u.IsAi ? "AI" : "player") + " in spectator slot");
                        return true;
                    }
                }
                Plugin.Note("lobby: spectator slot empty");
            }
            catch (Exception e) { Plugin.Note("lobby spectator check failed: " + e.Message); }
            return false;
        }

        // Puts every lobby user in slots 1 to 3 on the team numbered like its
        // slot, rewriting the message in place.
        internal static void FixLobbyTeams(KingArt.KaosClient.Public.Messages.Lobby.LobbyGameStartRequestedMessage msg, ScenarioConfig config)
        {
            try
            {
                // Only for maps that have a spectator map file.
                if (config == null || !modJson.ContainsKey(config.Identifier ?? "")) return;
                var users = msg?.FullLobbyState?.Users;
                if (users == null) return;
                var sb = new System.Text.StringBuilder("lobby teams:");
                foreach (var u in users)
                {
                    if (u?.Properties == null) continue;
                    // Users without a numeric BattleSlotId property are skipped.
                    if (!u.Properties.TryGetValue("BattleSlotId", out var slotStr) || !int.TryParse(slotStr, out var slot)) continue;
                    // Each user in slots 1 to 3 gets the team with its slot's number; for example,
                    // a user in slot 3 with Team "1" gets Team "3". Other slots are left
                    // unchanged.
                    if (slot < 1 || slot > Slot) continue;
                    u.Properties.TryGetValue("Team", out var oldTeam);
                    var newTeam = slot.ToString();
                    sb.Append($" slot{slot} {(u.IsAi ? "AI" : "player")} team {oldTeam}->{newTeam}");
                    // The property is only written when it differs, but every user in range is
                    // still listed in the note.
                    if (oldTeam != newTeam) u.Properties["Team"] = newTeam;
                }
                Plugin.Note(sb.ToString());
            }
            catch (Exception e) { Plugin.Note("lobby team fix failed: " + e.Message); }
        }

        internal static bool SetupHasSpectator(BattleSetup setup)
        {
            // Unlike HasSlot, this checks only the slot id, not the display name.
            try { return setup != null && setup.TryGetBattleSlotByID((BattleSlotId)Slot, out _); }
            catch (Exception e) { Plugin.Note("setup spectator check failed: " + e.Message); return false; }
        }

        internal static void RestoreOriginal(ScenarioConfig sc, string where)
        {
            try
            {
                // Acts only on a config that currently holds the spectator slot; an unpatched
                // config is left alone.
                if (sc == null || string.IsNullOrEmpty(sc.Identifier) || !HasSlot(sc)) return;
                if (!originals.TryGetValue(sc.Pointer, out var orig))
                { Plugin.Note("no original map stored for " + sc.Identifier + " at " + where); return; }
                sc._BattleSlotsConfig_k__BackingField = orig.Item1;
                sc._TeamConfigs_k__BackingField = orig.Item2;
                // Marks that a restore happened, so OnBattleEnd applies the spectator maps again.
                restoredSince = true;
                Plugin.Note("no spectator: original map restored at " + where + ": " + sc.Identifier);
            }
            catch (Exception e) { Plugin.Note("restoring original map at " + where + " failed: " + e.Message); }
        }

        // Puts the spectator map's slots and teams into a config that has a
        // spectator map file but lacks the spectator slot.
        internal static void PatchStarting(ScenarioConfig sc, string where)
        {
            try
            {
                if (sc == null || string.IsNullOrEmpty(sc.Identifier)) return;
                // Only maps that had a spectator map file in the latest ApplyMaps are patched.
                if (!modJson.TryGetValue(sc.Identifier, out var json)) return;
                if (HasSlot(sc)) { Plugin.Note("spectator map already in place at " + where + ": " + sc.Identifier); return; }
                // The stored JSON is parsed again on every call, so each patched config gets fresh
                // slot and team objects.
                var mod = JsonConvert.DeserializeObject(json, Il2CppType.Of<ScenarioConfig>(), BattleSerializationUtil.SerializerSettings)?.TryCast<ScenarioConfig>();
                if (mod == null) { Plugin.Note("spectator map parse failed at " + where); return; }
                sc._BattleSlotsConfig_k__BackingField = mod.BattleSlotsConfig;
                sc._TeamConfigs_k__BackingField = mod.TeamConfigs;
                Plugin.Note("spectator map swapped in at " + where + ": " + sc.Identifier);
            }
            catch (Exception e) { Plugin.Note($"spectator swap at {where} failed: {e}"); }
        }

        static void OnBattleStart(ServiceGame g)
        {
            lastScenario = g.ScenarioConfig?.Identifier;
            var sb = new StringBuilder();
            sb.Append($"battle start: scenario={lastScenario} spectatorMap={IsSpectatorMatch(g)} slots=");
            try
            {
                foreach (var s in g.ScenarioConfig.BattleSlotsConfig.BattleSlotConfigs)
                    if (s != null) sb.Append($"[{(int)s.BattleSlotId} {s.DisplayName} team={(int)s.ChosenTeam} player={s.AssignedPlayerId}]");
            }
            catch (Exception e) { sb.Append("? " + e.Message); }
            // BattleView is non-null here because Tick calls this only when running, which
            // requires it.
            sb.Append($" teams={g.ScenarioConfig?.TeamConfigs?.Count} local slot={(int)g.BattleView.LocalPlayerBattleSlotId}");
            Plugin.Note(sb.ToString());
            // Clearing the report at every battle start leaves it holding only the current match's
            // lines and the end marker.
            if (File.Exists(ReportPath)) File.Delete(ReportPath);
        }

        static void OnBattleEnd(ServiceGame g)
        {
            Plugin.Note("battle ended: scenario=" + lastScenario);
            // An original map was restored during this match; apply the
            // spectator maps again.
            if (restoredSince)
            {
                // The flag is cleared before reapplying, and the maps are always reapplied from
                // the multiplayer folder, even if autorun chose solo.
                restoredSince = false;
                ApplyMaps(false);
            }
            // The end marker is appended after every battle, spectator or not, and creates the
            // file if it is missing.
            File.AppendAllText(ReportPath, $"{DateTime.Now:HH:mm:ss} BATTLE ENDED\n");
        }

        static void Report(ServiceGame g)
        {
            var sb = new StringBuilder();
            var bv = g.BattleView;
            // Each call appends one line with the time, tick, local slot and spectator flag,
            // followed by one part per operator.
            int tick = bv.CurrentTick;
            sb.Append($"{DateTime.Now:HH:mm:ss} tick={tick} local={(int)bv.LocalPlayerBattleSlotId} spectatorUI={Local}");

            // Counts of top entities per slot: structures, and units or squads.
            var structures = new Dictionary<int, int>();
            var units = new Dictionary<int, int>();
            try
            {
                var esa = bv.EntitySystemActor;
                // Only top entities count; for example, the third structure found for slot 2 makes
                // structures[2] equal 3. Unit and squad entities share the units count, and other
                // types are ignored.
                foreach (var kv in esa._entityIdToActorId)
                {
                    var eia = esa.GetEntityInfoActor(kv.Value);
                    if (eia == null || !esa.IsTopEntity(kv.Key)) continue;
                    int slot = (int)eia.BattleSlotId;
                    // Entities with no positive slot are skipped.
                    if (slot <= 0) continue;
                    var map = eia.Type == EntityType.Structure ? structures
                        : (eia.Type == EntityType.Unit || eia.Type == EntityType.Squad ? units : null);
                    if (map != null) map[slot] = map.TryGetValue(slot, out var c) ? c + 1 : 1;
                }
            }
            catch (Exception e) { sb.Append(" entityscan=" + e.Message); }

            var parts = ReplayControl.Participants(g);
            if (parts != null)
            {
                foreach (var kv in parts.Operators)
                {
                    var op = kv.Value;
                    // Operators without an assigned slot are left out, and a slot with no counted
                    // entities shows 0 through GetValueOrDefault.
                    if (op == null || op.AssignedSlot == null) continue;
                    int slot = (int)op.AssignedSlot.Id;
                    sb.Append($" | slot{slot} {op.PlayerName} team={(int)op.AssignedSlot.TeamId} {op.AssignedSlot.Faction} structures={structures.GetValueOrDefault(slot)} units={units.GetValueOrDefault(slot)}");
                }
            }
            sb.Append('\n');
            File.AppendAllText(ReportPath, sb.ToString());
        }
    }
}
