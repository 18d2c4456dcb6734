/*
 * Checks what loading the plugin leaves behind in this process: its folders, Harmony patches on
 * the listed game methods, and exactly one active browser object. It also checks that registering
 * debug commands captures the command service and that repeated notes fold into one line.
 * NextStart runs a separate process once, on first use, over a prepared folder. Its test reads
 * that process's output, its printed screens and its files to check notes rotation, the restored
 * panels and the notice about the other replay plugin.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using KingArt.Application;
using UnityEngine;
using Xunit;

namespace Dow4Observer.Tests;

[Collection("game")]
public class StartTests
{
    readonly Harness h;
    public StartTests(Harness h) => this.h = h;

    [Fact]
    public void LoadMakesFoldersAppliesPatchesAndAttachesBrowser()
    {
        Assert.True(Directory.Exists(Plugin.Dir));
        Assert.True(Directory.Exists(Plugin.ReplayDir));
        // The replay folder must sit inside the harness's own folder, so the tests never write to
        // a real user folder.
        Assert.StartsWith(h.Folder, Plugin.ReplayDir);
        // Each patched method is named as "DeclaringType.Method" to match the list below.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (var m in new[] { "EntitySystemActor.HandleEntitySpawnedMessage", "EntitySystemActor.HandleEntityRemovedMessage",
            "MultiplayerGameStartListener.StartMultiplayer", "ServiceGame.SetupClient", "ServiceGame.StartClient",
            "ServiceGame.StartReplay", "DebugCommandsService.RegisterDebugCommands" })
            Assert.Contains(m, patched);
        // FindObjectsOfTypeAll also returns inactive objects, so a count of one means exactly one
        // browser exists at all, and the next line checks that it is active.
        var browsers = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Browser>());
        Assert.Equal(1, browsers.Length);
        Assert.True(((Browser)browsers[0]).gameObject.activeInHierarchy);
    }

    [Fact]
    public void NextStartRotatesNotesAndNoticesTheOtherReplayPlugin()
    {
        Assert.Contains("Dow4Observer 0.5.0 loaded, replays in " + NextStart.File("home/Documents/DawnOfWar4/Replays"), NextStart.Output);
        Assert.Contains("Dow4Replays.dll is also installed", NextStart.Output);
        // Screens[3] is the third printed screen, the one taken after clicking the window's title.
        Assert.Contains("Dow4Replays is also installed and stays off", NextStart.Screens[3]);
        // The prepared notes file was one byte past 1 MB (1048576 + 1 bytes). It is moved whole to
        // notes.old.txt, and the new notes.txt starts small.
        Assert.Equal(1048577, new FileInfo(NextStart.File("BepInEx/observer/notes.old.txt")).Length);
        var notes = new FileInfo(NextStart.File("BepInEx/observer/notes.txt"));
        Assert.True(notes.Length < 100000);
        Assert.Contains("Dow4Observer 0.5.0 started", File.ReadAllText(notes.FullName));
        Assert.Contains("panels restored: ", File.ReadAllText(notes.FullName));
        // A note written before the rotation would race it, so more starts are tried, one by one.
        for (int i = 0; i < 10; i++)
        {
            // Each Fresh is a new process. Its setup writes an oversize notes file and a panels
            // file, then the script only sleeps 0.3 s, so that rotation and the panels note happen
            // during the start itself.
            var start = new Fresh(f =>
            {
                Directory.CreateDirectory(Path.Combine(f.Folder, "BepInEx/observer"));
                File.WriteAllText(Path.Combine(f.Folder, "BepInEx/observer/notes.txt"), new string('n', 1048577));
                File.WriteAllText(Path.Combine(f.Folder, "BepInEx/observer/panels.txt"), "feed=False\n");
                return new[] { "sleep 0.3" };
            });
            Assert.Equal(1048577, new FileInfo(Path.Combine(start.Folder, "BepInEx/observer/notes.old.txt")).Length);
            Assert.Contains("panels restored: ", File.ReadAllText(Path.Combine(start.Folder, "BepInEx/observer/notes.txt")));
        }
    }

    [Fact]
    public void RegisteringCommandsCapturesTheServiceAndListsThem()
    {
        var file = h.PluginFile("debug_commands.txt");
        File.Delete(file);
        // Clearing Commands first means the Same check can only pass if this registration stored
        // the service.
        Plugin.Commands = null;
        StandInGame.Commands.RegisterDebugCommands();
        Assert.Same(StandInGame.Commands, Plugin.Commands);
        // Each line of debug_commands.txt gives a command's name, its description and then its
        // parameters, separated by " | ".
        var lines = File.ReadAllLines(file);
        Assert.Contains("SaveLocalServerReplay | Writes the replay of the running or last local server match | string path", lines);
        Assert.Contains("LoadServerReplay | Watches the stream of a server replay file | string path | string streamKey", lines);
    }

    [Fact]
    public void NoteFoldsRepeatsWithinTenSeconds()
    {
        // A random tag keeps notes left by earlier tests or runs from matching.
        var tag = Guid.NewGuid().ToString("N")[..8];
        for (int i = 0; i < 3; i++) Plugin.Note("fold " + tag);
        Plugin.Note("after " + tag);
        var lines = new List<string>();
        // Notes reach the file later than Note returns, so the file is reread every 100 ms for up
        // to 5 s until the closing note appears.
        for (int i = 0; i < 50 && !lines.Any(l => l.EndsWith("after " + tag)); i++) { Thread.Sleep(100); lines = File.ReadAllLines(h.PluginFile("notes.txt")).ToList(); }
        var at = lines.FindIndex(l => l.EndsWith("fold " + tag));
        // Characters 0 to 14 of each line come before the note text and are cut off. Three equal
        // notes give one line plus "repeated 2 more times".
        Assert.Equal(new[] { "fold " + tag, "(previous line repeated 2 more times)", "after " + tag }, lines.Skip(at).Take(3).Select(l => l[15..]));
    }
}

/// <summary>
/// The next start, in a fresh process as the game starts again: the example program run on a folder
/// prepared first (a notes.txt past 1 MB, the other replay plugin's dll, panels.txt, autorun.txt),
/// playing a battle and opening the list. Run once, on first use.
/// </summary>
static class NextStart
{
    /// <summary>
    /// Lazy runs the prepared process at most once and shares it with every reader of Output,
    /// Screens and File.
    /// </summary>
    static readonly Lazy<Fresh> run = new(() => new Fresh(f =>
    {
        // Creates the parent folders of a path under the run's folder, so each prepared file can
        // be written straight away.
        string At(string rel) { var p = Path.Combine(f.Folder, rel); Directory.CreateDirectory(Path.GetDirectoryName(p)); return p; }
        // Sixteen zero bytes are enough, since only the file's presence is noticed.
        System.IO.File.WriteAllBytes(At("BepInEx/plugins/Dow4Replays/Dow4Replays.dll"), new byte[16]);
        System.IO.File.WriteAllText(At("BepInEx/observer/notes.txt"), new string('n', 1048577));
        System.IO.File.WriteAllText(At("BepInEx/observer/panels.txt"), "feed=False\nfolded=Dow4Observer 0.5.0 · replays\n");
        // The autorun file holds a word, a blank line and two commands. The script below prints it
        // after a battle and overwrites it with one command.
        System.IO.File.WriteAllText(At("BepInEx/observer/autorun.txt"), "solo\n\nSaveLocalServerReplay home/Documents/DawnOfWar4/Replays/autorun.replay\nSetTimeScale 2\n");
        return new[] { "battle battles/ancient_ruins.json", "wait 5", "show BepInEx/observer/autorun.txt",
            "write BepInEx/observer/autorun.txt SetTimeScale 3", "wait 1", "screen", "key F10", "screen", "click \"Dow4Observer 0.5.0\"", "screen", "sleep 0.5" };
    }));
    internal static string Output => run.Value.Output;
    /// <summary>What each "screen" printed, from 1; 0 is what came before.</summary>
    internal static string[] Screens => Output.Split("--- screen ---");
    internal static string File(string rel) => Path.Combine(run.Value.Folder, rel);
}
