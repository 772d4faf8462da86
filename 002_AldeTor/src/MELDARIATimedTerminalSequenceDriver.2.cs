using GTFO.API;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AldeTor;

internal sealed class MELDARIATimedTerminalSequenceDriver : MonoBehaviour
{
    private static MELDARIATimedTerminalSequenceDriver? _instance;

    static MELDARIATimedTerminalSequenceDriver()
    {
        // Must run before AddComponent, because Il2Cpp can only create components of types
        // registered with it.
        ClassInjector.RegisterTypeInIl2Cpp<MELDARIATimedTerminalSequenceDriver>();
    }

    /// <summary>
    /// The first call creates one persistent driver, and later calls return the same instance.
    /// </summary>
    internal static MELDARIATimedTerminalSequenceDriver Ensure()
    {
        if (_instance != null)
        {
            return _instance;
        }

        // HideAndDontSave and DontDestroyOnLoad keep the driver out of the hierarchy and alive
        // across scene loads, so ticking never stops.
        var driverGo = new GameObject("MELDARIA_TimedTerminalSequenceDriver")
        {
            hideFlags = HideFlags.HideAndDontSave
        };

        DontDestroyOnLoad(driverGo);
        _instance = driverGo.AddComponent<MELDARIATimedTerminalSequenceDriver>();
        return _instance;
    }

    private void Update()
    {
        // Ticks the sequence manager exactly once per frame.
        MELDARIATimedTerminalSequenceManager.Current.Tick();
    }
}
