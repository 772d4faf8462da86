/*
 * Keeps one process-wide registry of GameObjects, keyed by Unity instance ID and labelled with an
 * owner string, so they can be destroyed together later. Track and Forget add and remove single
 * objects, and Clear destroys every entry that is still alive, logs the counts and empties the
 * registry.
 */
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AldeTor;

/// <summary>
/// Tracks GameObjects created by MELDARIA level/system actions.
/// </summary>
internal sealed class MELDARIALevelObjectTracker
{
    public static MELDARIALevelObjectTracker Current { get; } = new MELDARIALevelObjectTracker();

    private readonly Dictionary<int, MELDARIATrackedObject> _trackedObjects = new();

    private MELDARIALevelObjectTracker() { }

    internal void Track(GameObject go, string owner)
    {
        if (go == null)
            return;

        var id = go.GetInstanceID();
        // The first owner to track an object keeps the entry; later Track calls for the same
        // object are ignored.
        if (!_trackedObjects.ContainsKey(id))
            _trackedObjects[id] = new MELDARIATrackedObject(go, owner);
    }

    internal void Forget(GameObject go)
    {
        if (go == null)
            return;

        _trackedObjects.Remove(go.GetInstanceID());
    }

    internal void Clear()
    {
        var destroyed = 0;
        var alreadyGone = 0;

        foreach (var tracked in _trackedObjects.Values)
        {
            var go = tracked.GameObject;

            // Unity's overloaded equality makes an already destroyed object compare equal to null,
            // so it is counted rather than destroyed again.
            if (go == null)
            {
                alreadyGone++;
                continue;
            }

            destroyed++;

            try
            {
                UnityEngine.Object.Destroy(go);
            }
            catch (Exception ex)
            {
                MELDARIARuntime.Log?.LogWarning($"MELDARIA cleanup failed for '{tracked.Owner}/{go.name}': {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Tracked is read before the Clear below, so it reports the full count, including entries
        // that were already gone.
        if (destroyed > 0 || alreadyGone > 0)
            MELDARIARuntime.Log?.LogMessage($"MELDARIA level object cleanup: Destroyed={destroyed}, AlreadyGone={alreadyGone}, Tracked={_trackedObjects.Count}.");

        _trackedObjects.Clear();
    }
}

internal readonly struct MELDARIATrackedObject
{
    internal readonly GameObject GameObject;
    internal readonly string Owner;

    internal MELDARIATrackedObject(GameObject gameObject, string owner)
    {
        GameObject = gameObject;
        Owner = owner;
    }
}
