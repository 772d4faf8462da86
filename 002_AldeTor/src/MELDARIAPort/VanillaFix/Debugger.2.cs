using HarmonyLib;

namespace AldeTor.MELDARIAPort.VanillaFix;

[HarmonyPatch]
internal class Debugger
{
    /// <summary>
    /// Single shared instance, since the private constructor stops creation elsewhere.
    /// </summary>
    public static Debugger Current { get; private set; } = new();
    public bool DEBUGGING { get; private set; }

    private Debugger() { }

    internal void Init()
    {
        _ = DEBUGGING;
    }
}
