using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Starts the stand-in game once per test run, as the example does, on the example's game folder,
/// and runs host commands with their printed output captured.
/// </summary>
public static class Game
{
    private static readonly object s_lock = new();
    private static bool s_started;

    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example/game"));

    public static void EnsureStarted()
    {
        lock (s_lock)
        {
            if (s_started) return;
            s_started = true;
            Capture(() => StandIn.Host.Start(Root,
                typeof(GTFO.API.APIPlugin),
                typeof(ExtraObjectiveSetup.EntryPoint),
                typeof(SupplyCrate.Plugin)));
        }
    }

    /// <summary>Runs the host command lines and returns everything they printed.</summary>
    public static string Run(params string[] lines)
    {
        EnsureStarted();
        return Capture(() => { foreach (var l in lines) StandIn.Host.Run(l); });
    }

    private static string Capture(Action a)
    {
        var old = Console.Out;
        var sw = new StringWriter(new StringBuilder());
        Console.SetOut(sw);
        try { a(); }
        finally { Console.SetOut(old); }
        return sw.ToString();
    }
}
