/*
 * Plays the plugin host's part, as the game's plugin loader and engine do: lays out a game folder
 * (the host's root with the plugin in its plugin folder and the plugin's data files in
 * BepInEx/observer, Documents under HOME, the stand-in game's own data), constructs the plugin
 * and calls Load, boots the stand-in game, then plays a script of inputs frame by frame.
 */
using System.Text.RegularExpressions;
using BepInEx;
using KingArt.Application;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example;

public static class Host
{
    public static string Folder, PluginDir, GameDir;

    /// <summary>Lays out the folder, loads the plugin and boots the game; run once per process.</summary>
    public static void Start(string folder)
    {
        Folder = Path.GetFullPath(folder);
        string root = Path.Combine(Folder, "BepInEx"), from = AppContext.BaseDirectory;
        Paths.BepInExRootPath = root;
        Paths.PluginPath = Path.Combine(root, "plugins");
        PluginDir = Path.Combine(root, "observer");
        GameDir = Path.Combine(Folder, "game");
        Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "Dow4Observer"));
        File.Copy(typeof(Dow4Observer.Plugin).Assembly.Location, Path.Combine(Paths.PluginPath, "Dow4Observer", "Dow4Observer.dll"), true);
        Copy(Path.Combine(from, "data"), PluginDir);
        Copy(Path.Combine(from, "game"), GameDir);
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Folder, "home"));
        Directory.CreateDirectory(Path.Combine(Folder, "home", "Documents"));
        // The game runs in its own folder, so relative paths in its commands land there.
        Directory.SetCurrentDirectory(Folder);

        new Dow4Observer.Plugin().Load();
        StandInGame.Folder = GameDir;
        StandInGame.Boot();
    }

    static void Copy(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(f, dest, true);
        }
    }

    /// <summary>Runs script lines; input lines run one frame so that their effect shows on the next screen.</summary>
    public static void Run(IEnumerable<string> lines, TextWriter output)
    {
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            output.WriteLine("> " + line);
            var sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line[..sp], arg = sp < 0 ? "" : line[(sp + 1)..].Trim();
            switch (cmd)
            {
                case "wait": EngineLoop.Run(Num(arg)); break;
                case "sleep": Thread.Sleep((int)(Num(arg) * 1000)); break;
                case "key": EngineLoop.Key(Enum.Parse<Key>(arg, true)); EngineLoop.Frame(); break;
                case "type": EngineLoop.Type(arg); EngineLoop.Run((arg.Length + 1) * EngineLoop.FrameSeconds); break;
                case "move": { var p = Point(arg); EngineLoop.Move(p.x, p.y); EngineLoop.Frame(); break; }
                case "click": { var p = Point(arg); EngineLoop.Click(p.x, p.y); EngineLoop.Frame(); break; }
                case "wheel": EngineLoop.Wheel(Num(arg)); EngineLoop.Frame(); break;
                case "hover": StandInGame.Hover(int.Parse(arg)); EngineLoop.Frame(); break;
                case "battle": StandInGame.StartBattle(Game(arg)); EngineLoop.Frame(); break;
                case "lobby": StandInGame.StartLobby(Game(arg)); EngineLoop.Frame(); break;
                case "end": StandInGame.EndBattle(); EngineLoop.Frame(); break;
                case "write": { var p = arg.IndexOf(' '); var f = Path.Combine(Folder, p < 0 ? arg : arg[..p]); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, p < 0 ? "" : arg[(p + 1)..].Replace("\\n", "\n")); break; }
                case "screen": output.Write(Screen()); break;
                case "show": { var f = Path.Combine(Folder, arg); output.Write($"--- {arg} ---\n" + (File.Exists(f) ? File.ReadAllText(f) : "(no " + arg + ")\n")); break; }
                default: throw new InvalidDataException("unknown script command: " + line);
            }
        }
    }

    static float Num(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A battle or lobby file, relative to the example's own files.</summary>
    static string Game(string f) => Path.IsPathRooted(f) ? f : Path.Combine(AppContext.BaseDirectory, f);

    /// <summary>"X Y", or a quoted label: the centre of the last drawn control whose text contains it.</summary>
    static (float x, float y) Point(string arg)
    {
        if (!arg.StartsWith('"')) { var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries); return (Num(p[0]), Num(p[1])); }
        var label = arg.Trim('"');
        var hit = EngineLoop.LastRepaint.LastOrDefault(d => d.Kind == "button" && d.Text.Contains(label))
            ?? EngineLoop.LastRepaint.LastOrDefault(d => d.Text.Contains(label))
            ?? throw new InvalidDataException("nothing drawn with the text " + label);
        return (hit.Rect.x + hit.Rect.width / 2, hit.Rect.y + hit.Rect.height / 2);
    }

    /// <summary>Every text the last repaint drew, the visible UGUI texts and the game state.</summary>
    public static string Screen()
    {
        var sb = new System.Text.StringBuilder("--- screen ---\n");
        foreach (var d in EngineLoop.LastRepaint)
            if (!string.IsNullOrEmpty(d.Text))
                sb.Append($"{d.Kind,-6} [{d.Rect.x:0},{d.Rect.y:0} {d.Rect.width:0}x{d.Rect.height:0}] {d.Text}\n");
        foreach (var t in EngineLoop.VisibleTexts()) sb.Append("ugui   ").Append(t).Append('\n');
        foreach (var l in StandInGame.Describe().Split('\n', StringSplitOptions.RemoveEmptyEntries)) sb.Append("game   ").Append(l).Append('\n');
        return sb.ToString();
    }
}
