/*
 * Provides a hidden, persistent MonoBehaviour whose per-frame Update drives the timed terminal
 * sequence manager's Tick.
 */
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AldeTor;

internal sealed class MELDARIATimedTerminalSequenceDriver : MonoBehaviour
{
    private static MELDARIATimedTerminalSequenceDriver? _instance;

    /// <summary>
    /// The type is registered with Il2Cpp in the static constructor, which runs before AddComponent
    /// can create an instance.
    /// </summary>
    static MELDARIATimedTerminalSequenceDriver()
    {
        ClassInjector.RegisterTypeInIl2Cpp<MELDARIATimedTerminalSequenceDriver>();
    }

    internal static MELDARIATimedTerminalSequenceDriver Ensure()
    {
        // Unity's overloaded null check treats a destroyed instance as null, so a new driver
        // object is created in that case.
        if (_instance != null)
        {
            return _instance;
        }

        var go = new GameObject("MELDARIA_TimedTerminalSequenceDriver");
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<MELDARIATimedTerminalSequenceDriver>();
        return _instance;
    }

    private void Update()
    {
        MELDARIATimedTerminalSequenceManager.Current.Tick();
    }
}
