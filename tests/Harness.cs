using System;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NearbyHealth.Tests;

/// <summary>The host's scene and scenario in a fresh working folder, with the log and the screen captured.</summary>
public sealed class Harness : IDisposable
{
    private readonly StringWriter log = new(), screen = new();
    public readonly Scenario Scenario;
    public string Log => log.ToString();
    public string ConfigPath => Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");

    /// <summary>config is written to the file before the load; unwritable puts a folder where the file goes.</summary>
    public Harness(string config = null, bool unwritable = false)
    {
        var folder = Path.Combine(Path.GetTempPath(), "nearbyhealth-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        Environment.CurrentDirectory = folder;
        if (config != null) File.WriteAllText(ConfigPath, config);
        if (unwritable) Directory.CreateDirectory(ConfigPath);
        Console.SetOut(log);
        Scenario = new Scenario(screen);
    }

    /// <summary>Runs the lines and a show, and answers what it printed.</summary>
    public string Show(params string[] lines)
    {
        foreach (var line in lines) Scenario.Run(line);
        screen.GetStringBuilder().Clear();
        Scenario.Run("show");
        return screen.ToString();
    }

    public string Config => File.ReadAllText(ConfigPath);
    public void Edit(string from, string to) => File.WriteAllText(ConfigPath, Config.Replace(from, to));
    public void Dispose() => Scenario.Stop();
}
