/*
 * Saves the running match's replay automatically, detects when a picked replay is being watched,
 * and drives the replay control panel. Each Tick has the game's debug command service write the
 * live replay to a temp file. A thread-pool worker then embeds a kill-log snapshot and either
 * grows the replay with the same Scenario and Seed or moves the temp file to a new dated name.
 * While a replay is watched, WatchCheck ties the watch to the first battle view that appears and,
 * when it unloads, appends the kill log to the watched file. Harmony hooks pass spectator handling
 * to Spectator and capture the command service, while ReplayControl re-applies fog-off and free
 * camera every two seconds and draws the panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using KingArt.DebugCommands.Internal.Services;
using KingArt.GameLib;
using KingArt.BattleLib.Config;
using KingArt.KaosClient.Public.Messages.Lobby;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KingArt.BattleLib.Messages.Public;
using KingArt.BattleLib.Factions;
using KingArt.BattleLib.Players;
using KingArt.RTSCamera.Internal;
using Code.GameSetup;
using KingArt.Application;
using UnityEngine;

namespace Dow4Observer
{
    static class Observer
    {
        /// <summary>
        /// True while a replay is being watched or the local player holds a spectator slot;
        /// AutoApply drops its per-battle state whenever this is false.
        /// </summary>
        internal static bool On => AutoSave.Watching || Spectator.Local;
    }
    static class AutoSave
    {
        /// <summary>
        /// While true, Tick does not autosave; WatchCheck clears it through Stop.
        /// </summary>
        internal static bool Watching;
        /// <summary>
        /// Becomes true once WatchCheck has matched the watched battle; AutoApply waits for it
        /// before forcing fog and camera, unless the player is a spectator.
        /// </summary>
        internal static bool WatchSeen;
        /// <summary>
        /// Real-time seconds at which watching began, compared against WatchStartWindow.
        /// </summary>
        internal static float WatchSince;
        /// <summary>
        /// Native pointer of the battle view tied to the watch, or 0 while no battle has been
        /// matched yet.
        /// </summary>
        internal static long WatchBattle;
        /// <summary>
        /// Scenario identifier expected for the watched replay; when it is empty the scenario check
        /// is skipped.
        /// </summary>
        internal static string WatchScenario;
        /// <summary>
        /// Seconds allowed between picking the replay and its battle appearing; a battle first seen
        /// 200 s after WatchSince ends the watch instead of being adopted.
        /// </summary>
        const float WatchStartWindow = 150f;
        /// <summary>
        /// Replay file that receives the kill log when viewing ends; Augment takes it and clears
        /// it.
        /// </summary>
        internal static string WatchFile;

        /// <summary>
        /// Reads only the first 600 characters, relying on the Scenario field being near the head,
        /// and returns an empty string on any read error.
        /// </summary>
        internal static string ScenarioOf(string file)
        {
            try
            {
                using (var r = new StreamReader(file))
                {
                    var c = new char[600];
                    int n = r.Read(c, 0, c.Length);
                    return Field(new string(c, 0, n), "Scenario");
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The Scenario|Seed key and path of the last file written, so Finish can skip the
        /// directory scan while the same match keeps saving.
        /// </summary>
        static string lastKey;
        static string lastFile;
        /// <summary>
        /// Slowest save command seen so far in milliseconds; only a new maximum is logged.
        /// </summary>
        static long MaxMs;
        /// <summary>
        /// Set from the worker thread after a successful write, hence volatile.
        /// </summary>
        internal static volatile bool Saved;
        /// <summary>
        /// True from the moment a Finish worker is queued until its finally block, so Tick never
        /// overwrites the temp file while a worker still reads it.
        /// </summary>
        static volatile bool busy;

        /// <summary>
        /// Called repeatedly while watching. It ends the watch when the battle unloads, when no
        /// battle appears within the window, when the first battle has a different scenario, or
        /// when the battle view pointer changes.
        /// </summary>
        internal static void WatchCheck()
        {
            if (!Watching) return;
            var g = ReplayControl.Game();
            bool loaded = g != null && g.IsBattleRunning && g.BattleView != null;
            float since = UnityEngine.Time.realtimeSinceStartup - WatchSince;
            if (!loaded)
            {
                // A matched battle that has unloaded means viewing has finished, so the kill log
                // goes into the watched file before stopping.
                if (WatchBattle != 0)
                {
                    Augment();
                    Stop("replay viewing finished");
                }
                else if (since > WatchStartWindow)
                    Stop("replay never started, replay mode off");
                return;
            }
            // The battle view's native pointer identifies the battle instance, so a new pointer
            // means a different battle.
            long now = g.BattleView.Pointer.ToInt64();
            if (WatchBattle == 0)
            {
                if (since > WatchStartWindow)
                {
                    Stop("a battle started long after the replay was picked, so it is not treated as the replay");
                    return;
                }
                string sc = g.ScenarioConfig?.Identifier ?? "";
                // Skipped if either scenario is unknown, so a missing identifier alone never ends
                // the watch.
                if (!string.IsNullOrEmpty(WatchScenario) && sc.Length > 0
                    && !string.Equals(sc, WatchScenario, StringComparison.OrdinalIgnoreCase))
                {
                    Stop($"battle on {sc} is not the replay ({WatchScenario}), replay mode off");
                    return;
                }
                WatchBattle = now;
                WatchSeen = true;
            }
            else if (now != WatchBattle)
                Stop("a different battle started, replay mode off");
        }

        /// <summary>
        /// Snapshots the kill log on the calling thread, then rewrites the watched file on a
        /// worker. It gives up if the file is gone, belongs to another scenario, or already covers
        /// the last kill tick. Writing to a .tmp file and moving it over the original leaves the
        /// replay untouched if the write throws.
        /// </summary>
        static void Augment()
        {
            // Cleared first so each watch appends its log at most once.
            string file = WatchFile; WatchFile = null;
            if (string.IsNullOrEmpty(file) || KillLog.Kills == 0) return;
            string scenario = KillLog.Scenario;
            string kj = KillLog.Json();
            // Snapshot taken here so the worker uses the counts as they were when viewing ended.
            int kills = KillLog.Kills, last = KillLog.LastTick;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (!File.Exists(file)) return;
                    string json = File.ReadAllText(file);
                    if (!string.Equals(Field(json, "Scenario"), scenario, StringComparison.OrdinalIgnoreCase)) return;
                    // A negative result is logged as having no earlier log; had 1200 with last
                    // 1500 rewrites the file, while had 1500 returns.
                    int had = KillLog.CoveredTo(json);
                    if (had >= last) return;
                    string tmp = file + ".tmp";
                    File.WriteAllText(tmp, KillLog.Embed(json, kj));
                    File.Move(tmp, file, true);
                    Plugin.Note($"kill log added to {Path.GetFileName(file)}: {kills} kills up to tick {last}"
                        + (had >= 0 ? $" (had {had})" : ""));
                }
                catch (Exception e) { Plugin.Note("kill log for watched replay failed: " + e.Message); }
            });
        }

        /// <summary>
        /// Logs the reason and clears the watch state, which lets Tick resume autosaving; WatchFile
        /// is left as it is.
        /// </summary>
        static void Stop(string why)
        {
            Plugin.Note(why);
            Watching = false;
            WatchSeen = false;
            WatchBattle = 0;
        }

        /// <summary>
        /// Extracts a value by regex, not by JSON parsing, so it works on a truncated head. It
        /// takes the first "name": anywhere in the text and captures up to the next quote, comma or
        /// line break, so "Seed": 42, yields 42. Returns empty when the field is absent.
        /// </summary>
        static string Field(string json, string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + name + "\":\\s*\"?([^\",\\r\\n]*)");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Scenario plus Seed identifies one match, so repeated saves of a growing replay map to
        /// the same file.
        /// </summary>
        static string Key(string json) => Field(json, "Scenario") + "|" + Field(json, "Seed");

        internal static bool Busy => busy;

        /// <summary>
        /// Runs on the game thread. It invokes the replay-save debug command into _live.tmp, times
        /// it, and snapshots the kill log if it belongs to the same scenario, then hands the file
        /// to Finish on a worker. Skipped before the command service is captured, while watching,
        /// or while a worker is busy.
        /// </summary>
        internal static void Tick()
        {
            if (Plugin.Commands == null || Watching || busy) return;
            string tmp = Path.Combine(Plugin.ReplayDir, "_live.tmp");
            // Removing a stale temp file makes the existence and size check below reflect only
            // this save.
            if (File.Exists(tmp)) File.Delete(tmp);
            // The command takes one argument, the output path, passed as an IL2CPP string wrapped
            // in an object array.
            var args = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object>(1);
            args[0] = new Il2CppSystem.Object(Il2CppInterop.Runtime.IL2CPP.ManagedStringToIl2Cpp(tmp));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Plugin.Commands.ExecuteCommand("SaveLocalServerReplay", args);
            sw.Stop();
            // No output means nothing was saved, so lastKey is reset and the next save looks its
            // file up afresh.
            if (!File.Exists(tmp) || new FileInfo(tmp).Length == 0)
            {
                lastKey = null;
                return;
            }
            // Rechecked after the command so nothing is saved once watching has begun.
            if (Watching) { File.Delete(tmp); return; }
            long total = new FileInfo(tmp).Length;
            if (sw.ElapsedMilliseconds > MaxMs)
            {
                MaxMs = sw.ElapsedMilliseconds;
                Plugin.Note($"autosave took {MaxMs} ms for {total / 1024} KB (new max)");
            }
            string kj = null;
            // The kill log is embedded only when its scenario matches the saved replay's; a
            // failure leaves kj null and the replay is saved without it.
            try { if (KillLog.Matches(ScenarioOf(tmp))) kj = KillLog.Json(); }
            catch (Exception e) { Plugin.Note("kill log snapshot failed: " + e.Message); }
            busy = true;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try { if (Finish(tmp, kj)) Saved = true; }
                catch (Exception e) { Plugin.Note("autosave error: " + e.Message); }
                finally { busy = false; }
            });
        }

        /// <summary>
        /// Runs on the worker. After optional kill-log embedding, it looks for a replay with the
        /// same key, first through lastFile and otherwise by reading the 600-character head of
        /// every .replay file. A found file is overwritten only when the new save is strictly
        /// larger; if none matches, a new file is created. Returns true only when a file was
        /// written.
        /// </summary>
        static bool Finish(string tmp, string kj)
        {
            long total = new FileInfo(tmp).Length;
            string text = File.ReadAllText(tmp);
            string key = Key(text);
            if (kj != null)
            {
                try
                {
                    text = KillLog.Embed(text, kj);
                    File.WriteAllText(tmp, text);
                    total = new FileInfo(tmp).Length;
                }
                catch (Exception e) { Plugin.Note("kill log embed failed: " + e.Message); }
            }
            ReplayIndex.SeenGameVersion(Field(text, "Version"));
            string target = null;
            // The cached path is used only if the key matches and the file still exists.
            if (key == lastKey && lastFile != null && File.Exists(lastFile))
                target = lastFile;
            else
                foreach (var f in Directory.GetFiles(Plugin.ReplayDir, "*.replay"))
                {
                    string head;
                    using (var r = new StreamReader(f))
                    {
                        var buf = new char[600];
                        int n = r.Read(buf, 0, buf.Length);
                        head = new string(buf, 0, n);
                    }
                    if (Key(head) == key) { target = f; break; }
                }
            if (target != null)
            {
                long existing = new FileInfo(target).Length;
                // With an existing 80 KB file, a new 75 KB save is dropped and the temp file
                // deleted, while a 90 KB save replaces it.
                if (existing >= total)
                {
                    File.Delete(tmp);
                    return false;
                }
                File.Copy(tmp, target, true);
                File.Delete(tmp);
                if (lastKey != key)
                    Plugin.Note("autosave continuing " + Path.GetFileName(target));
                lastKey = key;
                lastFile = target;
                return true;
            }
            // The name uses the second underscore-separated part of the scenario: a_b_c gives b,
            // and a scenario without an underscore, or an empty one, gives match.
            string scenario = Field(text, "Scenario");
            string[] p = scenario.Split('_');
            string name = p.Length > 1 ? p[1] : "match";
            target = Path.Combine(Plugin.ReplayDir,
                DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + "_" + name + ".replay");
            // The temp file itself becomes the new replay, named by local time to the minute.
            File.Move(tmp, target);
            Plugin.Note("autosave started " + Path.GetFileName(target));
            lastKey = key;
            lastFile = target;
            return true;
        }
    }

    /// <summary>
    /// Before a multiplayer start, a lobby with a spectator gets its teams fixed and the scenario
    /// patched for spectating; otherwise the config goes to Spectator.RestoreOriginal, so every
    /// start decides spectator handling afresh.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Code.GameSetup.MultiplayerGameStartListener), "StartMultiplayer")]
    static class StartMultiplayerPatch
    {
        static void Prefix(ScenarioConfig config, LobbyGameStartRequestedMessage msg)
        {
            if (Spectator.LobbyHasSpectator(msg))
            {
                Spectator.FixLobbyTeams(msg, config);
                Spectator.PatchStarting(config, "StartMultiplayer");
                return;
            }
            Spectator.RestoreOriginal(config, "StartMultiplayer");
        }
    }

    /// <summary>
    /// Same choice at client setup, decided from the battle setup rather than the lobby message;
    /// the last argument names the hooked method.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(KingArt.Application.ServiceGame), "SetupClient")]
    static class SetupClientPatch
    {
        static void Prefix(ScenarioConfig scenarioConfig, BattleSetup battleSetup)
        {
            if (Spectator.SetupHasSpectator(battleSetup))
            {
                Spectator.PatchStarting(scenarioConfig, "SetupClient");
                return;
            }
            Spectator.RestoreOriginal(scenarioConfig, "SetupClient");
        }
    }

    /// <summary>
    /// Same spectator check at client start; each hooked entry point applies it on its own.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(KingArt.Application.ServiceGame), "StartClient")]
    static class StartClientPatch
    {
        static void Prefix(ScenarioConfig scenarioConfig, BattleSetup battleSetup)
        {
            if (Spectator.SetupHasSpectator(battleSetup))
            {
                Spectator.PatchStarting(scenarioConfig, "StartClient");
                return;
            }
            Spectator.RestoreOriginal(scenarioConfig, "StartClient");
        }
    }

    /// <summary>
    /// Also applied when a replay starts, so replays of spectator matches get the same scenario
    /// handling.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(KingArt.Application.ServiceGame), "StartReplay")]
    static class StartReplayPatch
    {
        static void Prefix(ScenarioConfig scenarioConfig, BattleSetup battleSetup)
        {
            if (Spectator.SetupHasSpectator(battleSetup))
            {
                Spectator.PatchStarting(scenarioConfig, "StartReplay");
                return;
            }
            Spectator.RestoreOriginal(scenarioConfig, "StartReplay");
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(KingArt.DebugCommands.Internal.Services.DebugCommandsService),
        nameof(KingArt.DebugCommands.Internal.Services.DebugCommandsService.RegisterDebugCommands))]
    static class RegisterPatch
    {
        /// <summary>
        /// After the game registers its debug commands, stores the service for Tick's save command
        /// and resets ReplayControl's cached game lookup. It then writes every command with its
        /// description and typed arguments to debug_commands.txt in the plugin folder.
        /// </summary>
        static void Postfix(KingArt.DebugCommands.Internal.Services.DebugCommandsService __instance)
        {
            // Plugin.Is checks the runtime type, so only the expected service is captured.
            if (!Plugin.Is(__instance, "KingArt.DebugCommands.Internal.Services.DebugCommandsService"))
                return;
            Plugin.Commands = __instance;
            ReplayControl.ForgetProvider();
            try
            {
                var sb = new System.Text.StringBuilder();
                var dict = __instance._commands;
                foreach (var kv in dict)
                {
                    var c = kv.Value;
                    sb.Append(c.Name).Append(" | ").Append(c.Description);
                    var args = c.Arguments;
                    if (args != null) foreach (var a in args)
                    {
                        // Arguments come back as base objects and need TryCast; items that are not
                        // DebugCommandArgument are skipped.
                        var da = a.TryCast<KingArt.DebugCommands.Internal.Services.DebugCommand.DebugCommandArgument>();
                        if (da != null) sb.Append(" | ").Append(da.Type).Append(' ').Append(da.Name);
                    }
                    sb.AppendLine();
                }
                File.WriteAllText(Path.Combine(Plugin.Dir, "debug_commands.txt"), sb.ToString());
            }
            catch (Exception e) { Plugin.L.LogError(e); }
        }
    }

    static partial class ReplayControl
    {
        /// <summary>
        /// Last message, shown at the bottom of the control panel.
        /// </summary>
        internal static string Status = "";
        /// <summary>
        /// Mirrors the last fog message forwarded without error; wantFogOff and wantFreeCam say
        /// whether AutoApply keeps re-sending fog-off and re-freeing the camera.
        /// </summary>
        static bool fogOff;
        static bool wantFogOff;
        static bool wantFreeCam;
        /// <summary>
        /// Battle view pointer the observer settings were last initialised for; -1 forces
        /// initialisation on the next pass.
        /// </summary>
        static long enforcedBattle = -1;
        /// <summary>
        /// Real time before which AutoApply does nothing, throttling it to once every two seconds.
        /// </summary>
        static float nextEnforce;
        /// <summary>
        /// Caps camera log notes at three so the repeated unlock does not flood the log.
        /// </summary>
        static int camNotes;

        /// <summary>
        /// Setting -1 makes the next AutoApply treat the current battle as new and turn fog off and
        /// free the camera again.
        /// </summary>
        internal static void ResetForNewReplay()
        {
            enforcedBattle = -1;
        }

        /// <summary>
        /// Every two seconds while observing, waits for ready system actors and at least 5 ticks,
        /// then re-sends fog-off and re-frees the camera unless the panel turned them back. While
        /// watching a replay, it also waits until WatchCheck has matched the battle.
        /// </summary>
        internal static void AutoApply()
        {
            if (UnityEngine.Time.realtimeSinceStartup < nextEnforce) return;
            nextEnforce = UnityEngine.Time.realtimeSinceStartup + 2.0f;
            if (!Observer.On) { enforcedBattle = -1; return; }
            var g = Game();
            if (g == null || !g.IsBattleRunning || g.BattleView == null
                || !g.BattleView.SystemActorsReady || g.BattleView.CurrentTick < 5) return;
            if (AutoSave.Watching && !AutoSave.WatchSeen && !Spectator.Local) return;
            long battle = g.BattleView.Pointer.ToInt64();
            // A new battle resets both wishes, overriding toggles made in the previous battle.
            if (enforcedBattle != battle)
            {
                enforcedBattle = battle;
                wantFogOff = true;
                wantFreeCam = true;
                fogOff = false;
                Plugin.Note("observer start: fog off, free camera");
            }
            if (wantFogOff) SendFog(g, false, false);
            if (wantFreeCam) FreeCamera(g, false);
        }

        /// <summary>
        /// Forwards the fog message through the battle view and updates fogOff only if that did not
        /// throw. Only panel toggles log and set Status, so the periodic resend stays quiet.
        /// </summary>
        static void SendFog(ServiceGame g, bool enabled, bool log)
        {
            try
            {
                g.BattleView.ForwardMessage(new ToggleFogOfWarMessage(enabled));
                fogOff = !enabled;
                if (log)
                {
                    Status = fogOff ? "fog of war off" : "fog of war on";
                    Plugin.Note("fog sent, enabled=" + enabled);
                }
            }
            catch (Exception e)
            {
                Status = "fog toggle failed: " + e.Message;
                Plugin.Note("fog toggle failed: " + e.Message);
            }
        }

        /// <summary>
        /// Clears the recorder's playback flag and the camera's modification lock, reporting a
        /// change only when one of them was set.
        /// </summary>
        static void FreeCamera(ServiceGame g, bool log)
        {
            try
            {
                var cam = Cam(g);
                if (cam == null) return;
                bool changed = false;
                if (cam._recoder != null && cam._recoder.IsPlayback)
                {
                    cam._recoder._IsPlayback_k__BackingField = false;
                    changed = true;
                }
                if (cam.DisallowModifications)
                {
                    cam._DisallowModifications_k__BackingField = false;
                    changed = true;
                }
                // With log true a change is always noted; otherwise only the first three changes
                // are.
                if (changed && (log || camNotes++ < 3))
                    Plugin.Note("camera unlocked");
            }
            catch (Exception e)
            {
                if (camNotes++ < 3) Plugin.Note("camera unlock failed: " + e.Message);
            }
        }

        static ApplicationDebugCommandProvider provider;

        /// <summary>
        /// Clears the cached game and its pointer and resets the scan time, so the next lookup
        /// starts fresh after the command service registers again.
        /// </summary>
        internal static void ForgetProvider()
        {
            provider = null;
            cachedGame = null;
            cachedGamePtr = IntPtr.Zero;
            nextScan = 0;
        }

        static ServiceGame cachedGame;
        static IntPtr cachedGamePtr;
        static float nextScan;

        /// <summary>
        /// Null until the command service is captured. While no provider is known, the service's
        /// providers are searched at most once a second for the game's own; the cached game is
        /// reused while the provider's game keeps the same pointer.
        /// </summary>
        internal static ServiceGame Game()
        {
            var svc = Plugin.Commands;
            if (svc == null) return null;
            if (provider == null)
            {
                if (UnityEngine.Time.realtimeSinceStartup < nextScan) return null;
                nextScan = UnityEngine.Time.realtimeSinceStartup + 1f;
                foreach (var p in svc._commandProviders)
                {
                    provider = p?.TryCast<ApplicationDebugCommandProvider>();
                    if (provider != null) break;
                }
                if (provider == null) return null;
            }
            var g = provider._serviceGame;
            if (g == null) return null;
            if (cachedGame == null || g.Pointer != cachedGamePtr) { cachedGame = g; cachedGamePtr = g.Pointer; }
            return cachedGame;
        }

        /// <summary>
        /// Returns null until the battle view's system actors are ready, so callers never read a
        /// half-built participant system.
        /// </summary>
        internal static KingArt.BattleLib.Factions.BattleParticipantSystem Participants(ServiceGame g)
        {
            var bv = g?.BattleView;
            if (bv == null || !bv.SystemActorsReady) return null;
            return bv.BattleParticipantSystemActor?._battleParticipantSystem;
        }

        /// <summary>
        /// Lists operators that have a slot, ordered by slot id; in a spectator match the spectator
        /// slot is left out. The list is empty when participants are not ready.
        /// </summary>
        internal static System.Collections.Generic.List<KingArt.BattleLib.Players.Operator> Players(ServiceGame g)
        {
            var list = new System.Collections.Generic.List<KingArt.BattleLib.Players.Operator>();
            var ps = Participants(g);
            if (ps == null) return list;
            bool spec = Spectator.IsSpectatorMatch(g);
            foreach (var kv in ps.Operators)
                if (kv.Value != null && kv.Value.AssignedSlot != null)
                    if (!spec || kv.Value.AssignedSlot.Id != KingArt.BattleLib.Factions.BattleSlotId.Spectator)
                        list.Add(kv.Value);
            list.Sort((a, b) => ((int)a.AssignedSlot.Id).CompareTo((int)b.AssignedSlot.Id));
            return list;
        }

        /// <summary>
        /// Changes whose view is shown by rewriting the local operator, player id, slot and team on
        /// the participant system and battle view. It then re-points the camera manager and
        /// forwards a slot-switched message from the old slot. Those two steps have their own try
        /// blocks, so a failure there keeps the identity change.
        /// </summary>
        internal static void ViewAs(ServiceGame g, Operator op)
        {
            try
            {
                var ps = Participants(g);
                var bv = g.BattleView;
                var slot = op.AssignedSlot;
                var oldSlot = bv.LocalPlayerBattleSlotId;
                ps._LocalOperator_k__BackingField = op;
                bv._LocalPlayerId_k__BackingField = op.Id;
                bv._LocalPlayerBattleSlotId_k__BackingField = slot.Id;
                bv._LocalPlayerTeamId_k__BackingField = slot.TeamId;
                try { g._cameraManager?.SetupLocalOperator(slot.Id); }
                catch (Exception e) { Plugin.Note("camera setup failed: " + e.Message); }
                try { bv.ForwardMessage(new KingArt.BattleLib.Messages.Public.BattleSlotSwitchedMessage(oldSlot, slot.Id)); }
                catch (Exception e) { Plugin.Note("slot switch message failed: " + e.Message); }
                Status = $"viewing as {Name(op)} (slot {(int)slot.Id}, team {(int)slot.TeamId})";
                Plugin.Note(Status + $" local now {g.LocalPlayerId}/{(int)g.LocalPlayerBattleSlotId}");
            }
            catch (Exception e)
            {
                Status = "view switch failed: " + e.Message;
                Plugin.Note("view switch failed: " + e);
            }
        }

        /// <summary>
        /// Flips relative to the last confirmed state and stores the wish for AutoApply; with fog
        /// currently off, wantFogOff becomes false and enabled true is sent.
        /// </summary>
        internal static void ToggleFog(ServiceGame g)
        {
            wantFogOff = !fogOff;
            SendFog(g, !wantFogOff, true);
        }

        /// <summary>
        /// Null when the game or its camera manager is missing, or when the cast fails.
        /// </summary>
        internal static CameraManager Cam(ServiceGame g) => g?._cameraManager?.TryCast<KingArt.RTSCamera.Internal.CameraManager>();

        internal static bool FollowsRecording(ServiceGame g)
        {
            var c = Cam(g);
            return c != null && c._recoder != null && c._recoder.IsPlayback;
        }

        /// <summary>
        /// Inverts the playback flag, and switching to free also clears the modification lock.
        /// wantFreeCam follows the choice, so AutoApply keeps or stops re-freeing the camera.
        /// </summary>
        internal static void ToggleCamera(ServiceGame g)
        {
            try
            {
                var c = Cam(g);
                if (c == null || c._recoder == null) { Status = "camera not found"; return; }
                bool follow = !c._recoder.IsPlayback;
                wantFreeCam = !follow;
                c._recoder._IsPlayback_k__BackingField = follow;
                if (!follow) c._DisallowModifications_k__BackingField = false;
                Status = follow ? "camera follows the recorded player camera" : "free camera";
                Plugin.Note(Status + $" (disallow={c.DisallowModifications})");
            }
            catch (Exception e)
            {
                Status = "camera toggle failed: " + e.Message;
                Plugin.Note("camera toggle failed: " + e);
            }
        }

        /// <summary>
        /// Falls back to Player plus the id when the name is empty, so id 3 with no name gives
        /// Player 3 followed by the faction in brackets.
        /// </summary>
        internal static string Name(Operator op)
        {
            var n = op.PlayerName;
            if (string.IsNullOrEmpty(n)) n = "Player " + op.Id;
            return $"{n} [{op.AssignedSlot.Faction}]";
        }

        /// <summary>
        /// Shows the current entry of the possible time scales, so index 2 of {0.5, 1, 2} gives x2;
        /// an index out of range is shown raw.
        /// </summary>
        internal static string Speed(KingArt.Application.ServiceGame g)
        {
            var ts = g._timescaleManager;
            if (ts == null) return "?";
            if (ts.IsPaused) return "paused";
            var scales = ts.PossibleTimeScales;
            int i = ts.CurrentTimeIndex;
            if (scales == null || i < 0 || i >= scales.Length) return "index " + i;
            return $"x{scales[i]:0.##}";
        }

        /// <summary>
        /// Draws the panel with immediate-mode calls each frame, and clicks act during drawing; if
        /// Hud.Window returns false nothing else is drawn. The height is five rows plus one per
        /// player plus padding, so k 1 with two players gives 34 × 7 + 20 + 12 = 270, placed 40
        /// pixels from the right edge.
        /// </summary>
        internal static void Draw(KingArt.Application.ServiceGame g, float k)
        {
            float w = 520 * k, row = 34 * k, pad = 10 * k;
            var players = Players(g);
            float h = row * (5 + players.Count) + pad * 2 + 12 * k;
            float x = Screen.width - w - 40 * k, y = 120 * k;
            if (!Hud.Window(new Rect(x, y, w, h), "Replay controls    F10 close · F9 observer bar", k)) return;
            float cy = y + 46 * k;
            var ts = g._timescaleManager;
            // Four equal buttons share the width left after five paddings; w 520 and pad 10 give
            // 117.5 each.
            float bw = (w - pad * 5) / 4;
            // Time-scale calls go through Safe, so any exception, including one from a null ts,
            // becomes the Status text.
            if (Hud.Button(new Rect(x + pad, cy, bw, row - 4), "Slower", k)) Safe(() => ts.ToggleSpeedDown());
            if (Hud.Button(new Rect(x + pad * 2 + bw, cy, bw, row - 4), ts != null && ts.IsPaused ? "Play" : "Pause", k))
                Safe(() => ts.SetGamePause(!ts.IsPaused));
            if (Hud.Button(new Rect(x + pad * 3 + bw * 2, cy, bw, row - 4), "Faster", k)) Safe(() => ts.ToggleSpeedUp());
            if (Hud.Button(new Rect(x + pad * 4 + bw * 3, cy, bw, row - 4), fogOff ? "Fog: off" : "Fog: on", k))
                ToggleFog(g);
            cy += row;
            if (Hud.Button(new Rect(x + pad, cy, w - pad * 2, row - 4),
                FollowsRecording(g) ? "Camera: recorded (click for free camera)" : "Camera: free (click to follow recording)", k))
                ToggleCamera(g);
            cy += row;
            Hud.Text(new Rect(x + pad, cy, w - pad * 2, row), $"speed {Speed(g)}   tick {g.BattleView?.CurrentTick}", Hud.label);
            cy += row;
            foreach (var op in players)
            {
                // The marker shows the operator whose id matches the local player id, which ViewAs
                // changes.
                bool me = g.LocalPlayerId == op.Id;
                Hud.Text(new Rect(x + pad, cy, w - pad * 3 - 150 * k, row),
                    (me ? "> " : "  ") + Name(op) + $"  team {(int)op.AssignedSlot.TeamId}", Hud.label);
                if (Hud.Button(new Rect(x + w - pad - 150 * k, cy, 150 * k, row - 4), "View as", k))
                    ViewAs(g, op);
                cy += row;
            }
            Hud.Text(new Rect(x + pad, cy, w - pad * 2, row * 2), Status, Hud.label);
        }

        /// <summary>
        /// Runs a panel action, turning any exception into the Status text and a log note.
        /// </summary>
        static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Status = e.Message; Plugin.Note("control failed: " + e); }
        }
    }

    /// <summary>
    /// One player entry of replay metadata; strings start empty rather than null.
    /// </summary>
    internal sealed class ReplayPlayer
    {
        public string Name { get; set; } = "";
        public string Faction { get; set; } = "";
        public int Team { get; set; }
        public int Slot { get; set; }
    }

    /// <summary>
    /// Metadata for one replay file; lists and strings start empty, so readers never meet null.
    /// </summary>
    internal sealed class ReplayMeta
    {
        public string File { get; set; } = "";
        public long Size { get; set; }
        public long Mtime { get; set; }
        public string Version { get; set; } = "";
        public string Scenario { get; set; } = "";
        public string Map { get; set; } = "";
        public int Duration { get; set; }
        public int WinnerTeam { get; set; }
        public int Parser { get; set; }
        public List<ReplayPlayer> Players { get; set; } = new List<ReplayPlayer>();
        public List<string> Spectators { get; set; } = new List<string>();
        public string Error { get; set; } = "";
    }
}
