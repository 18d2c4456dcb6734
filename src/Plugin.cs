/*
 * Sets up the add-on when the host loads it: it finds its folders, rotates the notes file, applies
 * every Harmony patch class in the assembly and attaches the Browser component. Note and NoteRaw
 * form a small activity log. Note folds repeats under a lock, and NoteRaw writes to the host log
 * and queues a timestamped line for one background thread that appends it to notes.txt. Run turns
 * string arguments into IL2CPP objects and hands them to the command service. SaveCurrent uses Run
 * to write a named replay into ReplayDir.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Dow4Observer;

[BepInPlugin("rendanor.dow4observer", ModName, Version)]
public class Plugin : BasePlugin
{
    internal const string Version = "0.5.0";
    internal const string ModName = "Dow4Observer";
    /// <summary>
    /// Assigned in Load; NoteRaw and the worker use L and Dir, so Load must run before any note.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource L = null!;
    internal static string Dir = null!;
    internal static string ReplayDir = null!;
    /// <summary>
    /// Run dereferences this without a check, so callers must make sure it is set; SaveCurrent
    /// tests it first.
    /// </summary>
    internal static KingArt.DebugCommands.Internal.Services.DebugCommandsService? Commands;
    internal static bool OtherInstalled;

    // Notes are serialized behind a lock and queued to a background worker
    // instead of hitting the disk on the caller's thread.
    private static readonly BlockingCollection<string> NoteQueue = new();
    private static readonly object noteLock = new();
    private static Thread? noteThread;
    private static string lastNote = "";
    /// <summary>
    /// Time of the last written copy, not of the last repeat, so the ten-second window never
    /// slides.
    /// </summary>
    private static DateTime lastNoteAt = DateTime.MinValue;
    private static int repeats;

    /// <summary>
    /// Searches the plugin folder and all subfolders; any I/O error counts as not present.
    /// </summary>
    private static bool PluginPresent(string dll)
    {
        try
        {
            return Directory.GetFiles(Paths.PluginPath, dll, SearchOption.AllDirectories).Length > 0;
        }
        catch { return false; }
    }

    public override void Load()
    {
        L = Log;
        OtherInstalled = PluginPresent("Dow4Replays.dll");
        Dir = Path.Combine(Paths.BepInExRootPath, "observer");
        Directory.CreateDirectory(Dir);
        try
        {
            var s = Path.Combine(Dir, "notes.txt");
            // Runs before the first Note, so the new run starts with a notes file of at most
            // 1048576 bytes and only one older generation is kept.
            if (File.Exists(s) && new FileInfo(s).Length > 1048576) File.Move(s, Path.Combine(Dir, "notes.old.txt"), true);
        }
        catch { }
        Settings.Load();
        ReplayDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DawnOfWar4", "Replays");
        Directory.CreateDirectory(ReplayDir);

        var h = new Harmony("rendanor.dow4observer");
        foreach (var ty in typeof(Plugin).Assembly.GetTypes())
        {
            // Each class is patched on its own, so one failing class is logged and the rest still
            // apply.
            if (ty.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
            {
                try { h.CreateClassProcessor(ty).Patch(); }
                catch (Exception e) { L.LogError("patch " + ty.Name + " failed: " + e.Message); }
            }
        }

        // The managed type must be registered with IL2CPP before AddComponent can create it.
        Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<Browser>();
        AddComponent<Browser>();
        L.LogInfo("Dow4Observer " + Version + " loaded, replays in " + ReplayDir);
        Note("Dow4Observer " + Version + " started");
        if (OtherInstalled) Note("Dow4Replays.dll is also installed; it switches itself off because Dow4Observer includes it");
    }

    internal static void Note(string line)
    {
        // Identical lines arriving within ten seconds are counted instead of written.
        lock (noteLock)
        {
            var now = DateTime.UtcNow;
            // Example: A written at 0 s, then A at 3 s and 5 s makes repeats 2, and A at 12 s
            // writes the repeat count before writing A again.
            if (line == lastNote && (now - lastNoteAt).TotalSeconds < 10) { repeats++; return; }
            if (repeats > 0) { var r = repeats; repeats = 0; NoteRaw("(previous line repeated " + r + " more times)"); }
            lastNote = line;
            lastNoteAt = now;
            NoteRaw(line);
        }
    }

    private static void NoteRaw(string line)
    {
        try { L.LogInfo(line); } catch { }
        // Only reached under noteLock through Note, so a single worker is started.
        if (noteThread == null)
        {
            noteThread = new Thread(() =>
            {
                foreach (var s in NoteQueue.GetConsumingEnumerable())
                    try { File.AppendAllText(Path.Combine(Dir, "notes.txt"), s + "\n"); } catch { }
            }) { IsBackground = true };
            noteThread.Start();
        }
        // The timestamp is taken when the line is queued, not when it is written.
        NoteQueue.Add(DateTime.Now.ToString("MM-dd HH:mm:ss ") + line);
    }

    internal static void Run(string command, params string[] args)
    {
        var first = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object>(args.Length);
        // Each argument is wrapped as an IL2CPP string so the command receives an object array.
        for (int i = 0; i < args.Length; i++) first[i] = new Il2CppSystem.Object(Il2CppInterop.Runtime.IL2CPP.ManagedStringToIl2Cpp(args[i]));
        Note("run " + command + " " + string.Join(" ", args));
        Commands!.ExecuteCommand(command, first);
    }

    internal static bool Is(Il2CppSystem.Object? o, string fullName)
    {
        try { return o != null && o.GetIl2CppType().FullName == fullName; }
        catch { return false; }
    }

    internal static string? SaveCurrent(string? tag)
    {
        if (Commands == null) { Note("save skipped, command service not ready"); return null; }
        // Gives yyyy-MM-dd_HH-mm-ss plus _tag; a null or empty tag adds no underscore.
        var name = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + (string.IsNullOrEmpty(tag) ? "" : "_" + tag);
        var path = Path.Combine(ReplayDir, name + ".replay");
        try
        {
            Run("SaveLocalServerReplay", path);
            Note("saved replay -> " + path + " exists=" + System.IO.File.Exists(path) + " size=" + (System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length : 0));
        }
        catch (Exception e) { Note("save failed: " + e); return null; }
        return path;
    }
}
