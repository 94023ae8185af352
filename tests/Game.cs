using System.Diagnostics;
using Host;
using Xunit;

// One world for the whole run, as a game process holds one; each test begins from the window as a fresh start shows it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BuildMenu.Tests;

internal static class Game
{
    internal static readonly string Tsv = Find("host/pieces.tsv");
    internal static readonly string Data = Find("tests/data");
    private static World world;
    internal static World World => world ??= new World(Tsv, Directory.CreateTempSubdirectory("buildmenu").FullName);

    private static string Find(string path)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Path.Exists(Path.Combine(dir.FullName, path))) return Path.Combine(dir.FullName, path);
        throw new FileNotFoundException(path);
    }

    internal static string Run(params string[] lines) => string.Concat(lines.Select(World.Run));

    // Defaults, the hammer, English, no filter and no open group; then the given commands and a show.
    internal static string Open(params string[] commands)
    {
        Run("close", "lang English", "tool Hammer", "search ", "hover -");
        foreach (var entry in new BepInEx.Configuration.ConfigEntryBase[] { Plugin.Captions, Plugin.Badges, Plugin.Grid3D, Plugin.Preview3D, Plugin.GroundGrid3D,
                     Plugin.GroundPreview3D, Plugin.ShowPrefab, Plugin.DebugLog, Plugin.CellStep, Plugin.WindowSize, Plugin.Cfg["Merge tools", "RuneHammer"] })
            entry.BoxedValue = entry.DefaultValue;
        Materials.ChosenFamily = Materials.Family.None;
        Materials.ChosenItem = null;
        TreeList.Open.Clear();
        return Run(commands.Prepend("open").Append("show").ToArray());
    }

    internal static string[] Lines(string shown, string start) => shown.Split('\n').Where(l => l.StartsWith(start)).Select(l => l.TrimEnd()).ToArray();

    // The prefabs of the cells shown.
    internal static string[] Cells(string shown) => Lines(shown, "cell ").Select(l => l.Split(' ')[1]).ToArray();

    internal static Piece Piece(string prefab) => World.Piece(prefab);

    // A text in the given language, leaving the selected one as it was.
    internal static string In(string language, string text)
    {
        var loc = Localization.instance;
        var was = loc.GetSelectedLanguage();
        loc.SetLanguage(language);
        try { return loc.Localize(text); } finally { loc.SetLanguage(was); }
    }

    // A new start of the host in its own process and folder, with the given settings file and red art beside the plug-in.
    internal static string Restart(string cfg, string[] art, params string[] lines)
    {
        var dir = Directory.CreateTempSubdirectory("buildmenu").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "plugins", "icons"));
        foreach (var name in art) File.Copy(Path.Combine(Data, "red.png"), Path.Combine(dir, "BepInEx", "plugins", "icons", name + ".png"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg"), cfg);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(World).Assembly.Location);
        start.ArgumentList.Add(Tsv);
        using var host = Process.Start(start);
        host.StandardInput.Write(string.Join("\n", lines));
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }
}
