/*
 * Holds a single Debugger instance that is created during type initialization and exposed through
 * Current.
 */
using HarmonyLib;

namespace AldeTor.MELDARIAPort.VanillaFix;

[HarmonyPatch]
internal class Debugger
{
    public static Debugger Current { get; private set; } = new Debugger();
    public bool DEBUGGING { get; private set; }

    private Debugger()
    {

    }

    internal void Init()
    {
        _ = DEBUGGING;
    }

    private void f1(int k, out string v)
    {
        if (k < 2)
        {
            v = "2";
        }
        v = null;
    }

    /// <summary>
    /// When k is below 2 this sets v to "2"; otherwise it leaves the caller's value unchanged.
    /// </summary>
    private void f2(int k, ref string v)
    {

        if (k < 2)
        {
            v = "2";
        }
    }
}
