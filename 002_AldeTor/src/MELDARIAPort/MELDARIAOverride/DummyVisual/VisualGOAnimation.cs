using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AldeTor.MELDARIAPort.MELDARIAOverride.DummyVisual;

/// <summary>
/// Plays on its object, each frame, every animation type that is switched on. Float and Pulse
/// move around the pose the object had when it started.
/// </summary>
internal sealed class VisualGOAnimation : MonoBehaviour
{
    /// <summary>
    /// Event 2016 carries the value in SustainedEventSlotIndex.
    /// </summary>
    public enum VisualAnimationType
    {
        Spin,
        Float,
        Pulse
    }

    private readonly HashSet<VisualAnimationType> _playing = new();
    private Vector3 _basePosition;
    private Vector3 _baseScale;

    static VisualGOAnimation()
    {
        ClassInjector.RegisterTypeInIl2Cpp<VisualGOAnimation>();
    }

    /// <summary>
    /// Switches the type on when it is off, and off when it is on.
    /// </summary>
    internal void Toggle(VisualAnimationType type)
    {
        if (!_playing.Remove(type))
            _playing.Add(type);
    }

    private void Start()
    {
        _basePosition = transform.localPosition;
        _baseScale = transform.localScale;
    }

    private void Update()
    {
        foreach (var type in _playing)
        {
            switch (type)
            {
                case VisualAnimationType.Spin:
                    transform.Rotate(0f, 90f * Time.deltaTime, 0f);
                    break;
                case VisualAnimationType.Float:
                    transform.localPosition = _basePosition + Vector3.up * (0.25f * Mathf.Sin(Time.time * 2f));
                    break;
                case VisualAnimationType.Pulse:
                    transform.localScale = _baseScale * (1f + 0.1f * Mathf.Sin(Time.time * 4f));
                    break;
            }
        }
    }
}
