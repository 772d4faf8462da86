// The start: plays the game's part. Loads the plug-ins from the game folder given, then runs one
// host command a line from standard input ("help" lists them).
var root = args.Length > 0 ? args[0] : "example/game";
StandIn.Host.Start(root, Example.Plugins);
while (Console.ReadLine() is { } line) StandIn.Host.Run(line);

public static class Example
{
    /// <summary>The plug-ins the game folder holds, in the order the loader takes them.</summary>
    public static readonly Type[] Plugins =
    {
        typeof(GTFO.API.APIPlugin),
        typeof(FloLib.EntryPoint),
        typeof(ExtraObjectiveSetup.EntryPoint),
        typeof(ScanPositionOverride.EntryPoint),
        typeof(MTFO.Extension.PartialBlocks.EntryPoint),
        typeof(CoordinateTriggerEvents.EntryPoint),
        typeof(AWO.EntryPoint),
        typeof(SupplyCrate.Plugin),
        typeof(AldeTor.Plugin),
    };
}
