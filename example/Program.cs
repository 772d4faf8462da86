// The start: plays the game's part. Loads the plug-ins from the game folder given (less the
// plug-in assemblies named after it), then runs one host command a line from standard input
// ("help" lists them).
var root = args.Length > 0 ? args[0] : "example/game";
StandIn.Host.Start(root, Example.Plugins(args.Skip(1)));
while (Console.ReadLine() is { } line) StandIn.Host.Run(line);

public static class Example
{
    /// <summary>The plug-ins the game folder holds, in the order the loader takes them.</summary>
    private static readonly string[] s_plugins =
    {
        "GTFO.API.APIPlugin, Game",
        "FloLib.EntryPoint, Game",
        "ExtraObjectiveSetup.EntryPoint, Game",
        "ScanPositionOverride.EntryPoint, Game",
        "MTFO.Extension.PartialBlocks.EntryPoint, MTFO.Extension.PartialBlocks",
        "CoordinateTriggerEvents.EntryPoint, CoordinateTriggerEvents",
        "AWO.EntryPoint, AWO",
        "SupplyCrate.Plugin, SupplyCrate",
        "AldeTor.Plugin, AldeTor",
    };

    /// <summary>
    /// The plug-in types, less those of the assemblies left out: an assembly left out is never
    /// loaded, as when its plug-in is not in the game folder.
    /// </summary>
    public static Type[] Plugins(IEnumerable<string> leftOut)
        => s_plugins.Where(p => !leftOut.Contains(p.Split(", ")[1])).Select(p => Type.GetType(p, true)!).ToArray();
}
