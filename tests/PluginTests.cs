/*
 * Each test runs the example host through dotnet, with a fresh temporary folder as both working
 * directory and HOME. Files are seeded there with Write first, and the test then asserts on the
 * host's standard output and on the settings files left behind. Settings mirrors the config path
 * that the stub plugin base class builds: the GUID plus .cfg under BepInEx/config.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using PlanBuildMac;
using Xunit;

// The plugin keeps static state, so each test starts the built example as its own process in a
// new game folder.
public class PluginTests
{
    /// <summary>
    /// This is the GUID of the mod the plugin depends on, read from the plugin's dependency
    /// attribute; GetCustomAttribute throws AmbiguousMatchException if there are several.
    /// </summary>
    private static readonly string ModGuid = typeof(Plugin).GetCustomAttribute<BepInDependency>().DependencyGUID;
    private readonly string game = Directory.CreateTempSubdirectory().FullName;

    private string Settings(string guid) => Path.Combine(game, "BepInEx", "config", guid + ".cfg");

    /// <summary>
    /// Settings already gives an absolute path, and Path.Combine returns the later rooted argument
    /// alone, so relative and absolute names both work here.
    /// </summary>
    private void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, file)));
        File.WriteAllText(Path.Combine(game, file), text);
    }

    private string Start(string platform)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { AppContext.BaseDirectory + "Example.dll", platform });
        start.WorkingDirectory = game;
        start.RedirectStandardOutput = true;
        // the plugin's default folder is under the home folder
        start.Environment["HOME"] = game;
        using (Process process = Process.Start(start))
        {
            // ReadToEnd returns once the child closes its output, so the whole run is captured
            // before the process is disposed.
            return process.StandardOutput.ReadToEnd();
        }
    }

    [Fact]
    public void StaysIdleOffMacOS()
    {
        string output = Start("LinuxPlayer");

        Assert.Contains("staying idle", output);
        Assert.DoesNotContain("-> Standard", output);
        Assert.False(File.Exists(Settings(Plugin.Guid)));
    }

    [Fact]
    public void MovesRelativeFoldersAndCopiesShippedBlueprintsWithoutOverwriting()
    {
        string mine = Path.Combine(game, "mine");
        Write("blueprints/House.blueprint", "house");
        Write("blueprints/Tower.blueprint", "tower");
        Write("mine/Tower.blueprint", "edited");
        Write(Settings(Plugin.Guid), "[General]\nBlueprint folder = " + mine);

        string output = Start("OSXPlayer");

        Assert.Equal("house", File.ReadAllText(Path.Combine(mine, "House.blueprint")));
        Assert.Equal("edited", File.ReadAllText(Path.Combine(mine, "Tower.blueprint")));
        // File.WriteAllLines ends each line with Environment.NewLine, so this \n match holds on
        // Unix-like systems.
        Assert.Contains("Search directory = " + mine + "\nSave directory = " + mine, File.ReadAllText(Settings(ModGuid)));
        Assert.Contains("Loaded 2 blueprints from " + mine, output);
    }

    [Fact]
    public void LeavesFullPathsAsTheyAre()
    {
        string paths = "[Directories]\nSearch directory = " + game + "/search\nSave directory = " + game + "/save\n";
        Write(Settings(ModGuid), paths);

        Assert.Contains("already uses full paths", Start("OSXPlayer"));
        // The expected text has the layout that the stub's Save writes, so the comparison checks
        // that both values stay as written.
        Assert.Equal(paths, File.ReadAllText(Settings(ModGuid)));
    }

    [Fact]
    public void PutsPinkMaterialsOnAStandardShaderThatDraws()
    {
        string output = Start("OSXPlayer");

        string pink = Regex.Match(output, @"Standard #(\d+) from another mod draws pink").Groups[1].Value;
        MatchCollection swaps = Regex.Matches(output, @"-> Standard #(\d+)");
        Assert.NotEmpty(pink);
        Assert.Equal(2, swaps.Count);
        string drawing = swaps[0].Groups[1].Value;
        Assert.NotEqual(pink, drawing);
        // 3000 and 3100 survive the swap even though setting Material.shader resets the queue to
        // 2000.
        Assert.Contains("RuneMaterial: shader #" + drawing + ", render queue 3000", output);
        Assert.Contains("BlueprintSnapIconMaterial: shader #" + drawing + ", render queue 3100", output);
    }
}
