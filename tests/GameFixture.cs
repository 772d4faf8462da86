using System.Text;
using Xunit;

[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Starts the stand-in game once per test run, as the example does, on the example's game folder,
/// and runs host commands with their printed output captured.
/// </summary>
public static class Game
{
    private static readonly object s_lock = new();
    private static bool s_started;

    /// <summary>A fresh copy of the example's game folder, so that what the plug-ins write stays out of it.</summary>
    public static readonly string Root = CopyOf(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example/game")));

    private static string CopyOf(string source)
    {
        var root = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(root, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        return root;
    }

    /// <summary>The game starts with the test assembly, so every test finds it started.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void StartWithTheTests() => EnsureStarted();

    /// <summary>What the loader and the plug-ins printed at the start.</summary>
    public static string StartLog { get; private set; } = "";

    public static void EnsureStarted()
    {
        lock (s_lock)
        {
            if (s_started) return;
            s_started = true;
            StartLog = Capture(() => StandIn.Host.Start(Root, Example.Plugins([])));
        }
    }

    /// <summary>Runs the host command lines and returns everything they printed.</summary>
    public static string Run(params string[] lines)
    {
        EnsureStarted();
        return Capture(() => { foreach (var l in lines) StandIn.Host.Run(l); });
    }

    /// <summary>Runs the action and returns what it printed.</summary>
    public static string Capture(Action a)
    {
        var old = Console.Out;
        var sw = new StringWriter(new StringBuilder());
        Console.SetOut(sw);
        try { a(); }
        finally { Console.SetOut(old); }
        return sw.ToString();
    }
}
