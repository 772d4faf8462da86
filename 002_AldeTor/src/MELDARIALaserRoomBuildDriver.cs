using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AldeTor;

/// <summary>
/// Builds a queued laser batch over several frames, up to perFrame items each frame, for
/// MELDARIALaserRoomManager. It lives on the persistent driver object and serves one batch at a
/// time.
/// </summary>
internal sealed class MELDARIALaserRoomBuildDriver : MonoBehaviour
{
    private MELDARIALaserRoomManager? _manager;
    private List<MELDARIALaserRoomManager.LaserRoomBuildItem>? _items;
    private int _generation;
    private uint _layoutId;
    private int _definitionCount;
    private int _perFrame;
    private int _next;
    private int _built;

    /// <summary>
    /// The type has to be registered with Il2Cpp before AddComponent can create it.
    /// </summary>
    static MELDARIALaserRoomBuildDriver()
    {
        ClassInjector.RegisterTypeInIl2Cpp<MELDARIALaserRoomBuildDriver>();
    }

    /// <summary>
    /// Replaces any batch still running; the first items are built on the next frame.
    /// </summary>
    internal void Begin(MELDARIALaserRoomManager manager, int generation, uint layoutId, int definitionCount, List<MELDARIALaserRoomManager.LaserRoomBuildItem> items, int perFrame)
    {
        _manager = manager;
        _generation = generation;
        _layoutId = layoutId;
        _definitionCount = definitionCount;
        _items = items;
        _perFrame = perFrame;
        _next = 0;
        _built = 0;
    }

    internal void Cancel()
    {
        _manager = null;
        _items = null;
    }

    private void Update()
    {
        if (_manager == null || _items == null)
        {
            return;
        }

        // A later Build or Clear moved the generation on, so the rest of this batch is dropped.
        if (!_manager.IsBuildGenerationActive(_generation))
        {
            Cancel();
            return;
        }

        // The index moves on before the build, so an item that throws is not retried every frame.
        for (int end = Math.Min(_next + _perFrame, _items.Count); _next < end;)
        {
            if (_manager.BuildDeferredItem(_generation, _items[_next++]))
            {
                _built++;
            }
        }

        if (_next < _items.Count)
        {
            return;
        }

        MELDARIARuntime.Log?.LogMessage($"LaserRoom Build: LevelLayoutData={_layoutId}, Definitions={_definitionCount}, Lasers={_built}.");
        Cancel();
    }
}
