using System.Collections.Generic;
using AldeTor.MELDARIAPort.Compatibility;
using AldeTor.MELDARIAPort.Utils;
using GTFO.API;
using UnityEngine;

namespace AldeTor.MELDARIAPort.MELDARIAOverride.DummyVisual;

/// <summary>
/// One dummy visual: its name (the event's WorldEventObjectFilter), the path of a prefab in the
/// loaded asset bundles (none gives a blank object) and its placement.
/// </summary>
internal sealed class VisualDefinition
{
    public string WorldEventObjectFilter { get; set; } = string.Empty;
    public string Prefab { get; set; } = string.Empty;
    public Vector3 Position { get; set; }
    public Vector3 Rotation { get; set; }
    public Vector3 Scale { get; set; } = Vector3.one;
}

/// <summary>
/// Places the current layout's visuals at build done, each with a VisualGOAnimation, and removes
/// them at cleanup.
/// </summary>
internal sealed class VisualManager : MELDARIAExpeditionDefinitionManager<VisualDefinition>
{
    public static VisualManager Current { get; } = new();

    protected override string DEFINITION_NAME => "DummyVisual";

    private readonly List<VisualGOAnimation> _visuals = new();

    private VisualManager() : base("DummyVisual")
    {
        LevelAPI.OnBuildDone += Build;
        LevelAPI.OnLevelCleanup += Clear;
    }

    private void Build()
    {
        if (!definitions.TryGetValue(CurrentMainLevelLayout, out var definition))
            return;

        foreach (var visual in definition.Definitions)
        {
            var prefab = string.IsNullOrEmpty(visual.Prefab) ? null : AssetAPI.GetLoadedAsset<GameObject>(visual.Prefab);
            if (prefab == null && !string.IsNullOrEmpty(visual.Prefab))
                MELDARIALogger.Warning($"DummyVisual '{visual.WorldEventObjectFilter}': prefab '{visual.Prefab}' is not loaded; a blank object stands in.");

            var go = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject();
            go.name = visual.WorldEventObjectFilter;
            go.transform.SetPositionAndRotation(visual.Position, Quaternion.Euler(visual.Rotation));
            go.transform.localScale = visual.Scale;
            _visuals.Add(go.AddComponent<VisualGOAnimation>());
        }
    }

    private void Clear()
    {
        foreach (var visual in _visuals)
            if (visual != null) UnityEngine.Object.Destroy(visual.gameObject);
        _visuals.Clear();
    }

    /// <summary>
    /// Switches the animation type on or off for every visual of that name.
    /// </summary>
    public void ToggleVisualAnimationType(string name, VisualGOAnimation.VisualAnimationType type)
    {
        bool found = false;
        foreach (var visual in _visuals)
        {
            if (visual == null || visual.gameObject.name != name)
                continue;
            visual.Toggle(type);
            found = true;
        }

        if (!found)
            MELDARIALogger.Warning($"DummyVisual: no visual named '{name}' on this level.");
    }
}
